// Stand-in for the TorneTec Hbc data framework (TorneTec.Hbc.Data), which the EIF host provides and no
// registry serves: a container of named, typed values that the host hands to a plug-in (Handle, Flags).
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    public class Container : IDisposable
    {
        private readonly List<Tuple<string, Type, object>> Entries = new List<Tuple<string, Type, object>>();

        public void Add(string Name, Type Type, object Value)
        {
            this.Entries.RemoveAll(o => null != Name && Name == o.Item1);
            this.Entries.Add(Tuple.Create(Name, Type, Value));
        }

        public T Get<T>()
        {
            return this.Find<T>(o => true);
        }

        public T Get<T>(string Name)
        {
            return this.Find<T>(o => Name == o.Item1);
        }

        private T Find<T>(Func<Tuple<string, Type, object>, bool> Match)
        {
            Tuple<string, Type, object> Entry = this.Entries.FirstOrDefault(o => Match(o) && typeof(T).IsAssignableFrom(o.Item2));
            return null == Entry ? default(T) : (T)Entry.Item3;
        }

        public Container Clone()
        {
            Container Copy = new Container();
            Copy.Entries.AddRange(this.Entries);
            return Copy;
        }

        public void Dispose()
        {
            this.Entries.Clear();
        }
    }
}
