/*
 * Stores values under a key made of a name and its parameter values, e.g. "R(3)" for R with
 * parameter 3, or just "R" without parameters. Reading a missing key gives Invalid, and the
 * CreateUnknownValues flag decides whether the name still counts as handled; writing a new key is
 * allowed only when that flag is set. Snapshots save the dictionary as it is at the time they are
 * taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// Named values of action texts, each a name with its parameter values, e.g. R(3).
    /// </summary>
    public class FunctionProcessorValueContainer<T> : IFunctionProcessor where T : ValueType
    {
        public class Snapshot
        {
            internal readonly Dictionary<string, ValueType> Values;

            internal Snapshot(Dictionary<string, ValueType> Values)
            {
                this.Values = Values;
            }
        }

        private Dictionary<string, ValueType> Values = new Dictionary<string, ValueType>();

        public FunctionProcessorValueContainer(bool CreateUnknownValues)
        {
            this.CreateUnknownValues = CreateUnknownValues;
        }

        public bool CreateUnknownValues { get; set; }

        private static string GetKey(string Name, IList<ValueType> Parameter)
        {
            // Parameters are joined as decimal numbers, e.g. "M(1,2)" for M with 1 and 2.
            return 0 == Parameter.Count ? Name : Name + "(" + String.Join(",", Parameter.Select(o => (UInt64)o)) + ")";
        }

        public bool Read(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, out ValueType Value, Container Flags)
        {
            // A key is looked up only when every parameter is valid.
            if (Parameter.All(o => o.ValueValid) && this.Values.TryGetValue(GetKey(Name, Parameter), out Value))
            {
                return true;
            }
            Value = ValueType.Invalid;
            // When CreateUnknownValues is true, a missing name is still claimed, so processors
            // after this one in a chain are never asked.
            return this.CreateUnknownValues;
        }

        public bool Write(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, ValueType Value, Container Flags)
        {
            if (!Parameter.All(o => o.ValueValid))
            {
                return false;
            }
            string Key = GetKey(Name, Parameter);
            if (!this.CreateUnknownValues && !this.Values.ContainsKey(Key))
            {
                return false;
            }
            // A value of another type is rebuilt as T with the same bits, validity and signedness;
            // New<T> needs T to have a (UInt64, bool, bool) constructor.
            this.Values[Key] = Value is T ? Value : ValueType.New<T>((UInt64)Value, Value.ValueValid, Value.Signed);
            return true;
        }

        public void Reset(string Name)
        {
            // Removes "R" and every "R(...)" key, but not "RX". The keys are copied to a list
            // first, because the dictionary is changed during the loop.
            foreach (string Key in this.Values.Keys.Where(o => Name == o || o.StartsWith(Name + "(")).ToList())
            {
                this.Values.Remove(Key);
            }
        }

        public Snapshot GetSnapShot()
        {
            // Copies the dictionary, so later writes to the container leave the snapshot
            // unchanged.
            return new Snapshot(new Dictionary<string, ValueType>(this.Values));
        }

        public void RestoreSnapShot(Snapshot Snapshot)
        {
            // Takes over the snapshot's own dictionary, so later writes also change the snapshot,
            // and restoring it again does not return to the saved state.
            this.Values = Snapshot.Values;
        }

        public void RestoreCopySnapShot(Snapshot Snapshot)
        {
            // Copies the snapshot's dictionary, so the same snapshot can be restored any number of
            // times.
            this.Values = new Dictionary<string, ValueType>(Snapshot.Values);
        }
    }
}
