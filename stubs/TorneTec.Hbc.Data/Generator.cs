// Stand-in for the TorneTec Hbc data framework (TorneTec.Hbc.Data): generators, their base class and the
// attributes by which the host finds a plug-in's generator providers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    public interface IGenerator<T>
    {
        R Generate<R>(params object[] Args);

        IEnumerable<R> GenerateMultiple<R>(int n, params object[] Args);
    }
}

namespace TorneTec.Hbc.Data.Helpers.Generator
{
    public abstract class GeneratorBase<T> : IGenerator<T>
    {
        public abstract IEnumerable<T> GenerateMultiple1(int n, IList args);

        public R Generate<R>(params object[] Args)
        {
            return this.GenerateMultiple<R>(1, Args).FirstOrDefault();
        }

        public IEnumerable<R> GenerateMultiple<R>(int n, params object[] Args)
        {
            return this.GenerateMultiple1(n, Args).Cast<R>().ToList();
        }
    }
}

namespace TorneTec.Hbc.Data.Management
{
    public interface IInitializationInfo
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class GeneratorAttribute : Attribute
    {
        public readonly string Name;

        public GeneratorAttribute(string Name)
        {
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class GeneratorProviderAttribute : Attribute
    {
        public readonly string Name;

        public GeneratorProviderAttribute(string Name)
        {
            this.Name = Name;
        }
    }
}
