// Stand-in for the TorneTec Hbc data framework (TorneTec.Hbc.Data): the host's access point to data
// accessors, relations and generators. A generator that the host did not register is looked up in the
// plug-ins beside the program by their [Generator] and [GeneratorProvider] attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TorneTec.Hbc.Data.Management;

namespace TorneTec.Hbc.Data
{
    public class Access
    {
        public readonly DataAspect DataAspect = new DataAspect();
    }

    public class DataAspect
    {
        private readonly Dictionary<string, IRelationAccessor> Relations = new Dictionary<string, IRelationAccessor>();
        private readonly Dictionary<string, object> Generators = new Dictionary<string, object>();

        public IDataAccessor<T> GetDataAccessor<T>(string Name)
        {
            return new DataAccessor<T>(Name);
        }

        public IRelationAccessor GetRelationAccessor(string Name, Container Handle)
        {
            IRelationAccessor Found = Handle.Get<IRelationAccessor>(Name);
            if (null == Found && !this.Relations.TryGetValue(Name, out Found))
            {
                Found = new Relation();
                this.Relations.Add(Name, Found);
            }
            return Found;
        }

        public IRelationAccessor GetRelationAccessor(string Name, Container Arguments, Func<UInt64> Address, Func<bool> Condition, Container Flags)
        {
            IRelationAccessor Source = Arguments.Get<IRelationAccessor>(Name);
            IDataAccessor<UInt64> iDatAddress = this.GetDataAccessor<UInt64>("Address");
            IDataAccessor<UInt64> iDatAddressEnd = this.GetDataAccessor<UInt64>("AddressEnd");
            return new RelationView(Source, o => Condition() && iDatAddress.GetValue(o) <= Address() && Address() <= iDatAddressEnd.GetValue(o));
        }

        public void RegisterGenerator<T>(string Name, IGenerator<T> Generator)
        {
            this.Generators[Name] = Generator;
        }

        public IGenerator<T> GetGenerator<T>(string Name, params object[] Args)
        {
            object Registered;
            if (this.Generators.TryGetValue(Name, out Registered))
            {
                return (IGenerator<T>)Registered;
            }
            MethodInfo Provider = DataAspect.FindProvider(Name);
            if (null == Provider)
            {
                return null;
            }
            return (IGenerator<T>)Provider.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { null, (IList)Args }, null);
        }

        private static MethodInfo FindProvider(string Name)
        {
            foreach (string File in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly.LoadFrom(File);
                }
                catch (BadImageFormatException)
                {
                }
            }
            string Framework = typeof(DataAspect).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(o => o.GetReferencedAssemblies().Any(r => Framework == r.Name))
                .SelectMany(o => o.GetTypes())
                .Where(o => o.GetCustomAttributes<GeneratorAttribute>().Any(a => Name == a.Name))
                .SelectMany(o => o.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(o => o.GetCustomAttributes<GeneratorProviderAttribute>().Any(a => Name == a.Name));
        }
    }
}
