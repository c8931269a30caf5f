// Stand-in for the TorneTec Hbc data framework (TorneTec.Hbc.Data): data objects, their named attributes
// and the relations between them, as far as the EIF plug-ins use them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    public interface IObjectBase
    {
    }

    public class ObjectBase : IObjectBase
    {
        public readonly Dictionary<string, object> Attributes = new Dictionary<string, object>();
    }

    public interface IDataAccessor<T>
    {
        T GetValue(IObjectBase Node);

        void SetValue(IObjectBase Node, T Value);
    }

    public class DataAccessor<T> : IDataAccessor<T>
    {
        private readonly string Name;

        public DataAccessor(string Name)
        {
            this.Name = Name;
        }

        public T GetValue(IObjectBase Node)
        {
            object Value;
            return ((ObjectBase)Node).Attributes.TryGetValue(this.Name, out Value) ? (T)Value : default(T);
        }

        public void SetValue(IObjectBase Node, T Value)
        {
            ((ObjectBase)Node).Attributes[this.Name] = Value;
        }
    }

    public interface IRelationAccessor
    {
        IEnumerable<IObjectBase> TopNodes { get; }

        void Add(IObjectBase Node, IObjectBase Parent);

        IEnumerable<IObjectBase> GetParents(IObjectBase Node);
    }

    public class Relation : IRelationAccessor
    {
        private readonly List<IObjectBase> Nodes = new List<IObjectBase>();
        private readonly Dictionary<IObjectBase, List<IObjectBase>> Parents = new Dictionary<IObjectBase, List<IObjectBase>>();

        public IEnumerable<IObjectBase> TopNodes
        {
            get { return this.Nodes; }
        }

        public void Add(IObjectBase Node, IObjectBase Parent)
        {
            if (null == Node)
            {
                return;
            }
            this.Insert(Node);
            if (null != Parent)
            {
                this.Insert(Parent);
                if (!this.Parents[Node].Contains(Parent))
                {
                    this.Parents[Node].Add(Parent);
                }
            }
        }

        private void Insert(IObjectBase Node)
        {
            if (!this.Parents.ContainsKey(Node))
            {
                this.Nodes.Add(Node);
                this.Parents.Add(Node, new List<IObjectBase>());
            }
        }

        public IEnumerable<IObjectBase> GetParents(IObjectBase Node)
        {
            List<IObjectBase> Found;
            return this.Parents.TryGetValue(Node, out Found) ? Found : new List<IObjectBase>();
        }
    }

    internal class RelationView : IRelationAccessor
    {
        private readonly IRelationAccessor Source;
        private readonly Func<IObjectBase, bool> Filter;

        public RelationView(IRelationAccessor Source, Func<IObjectBase, bool> Filter)
        {
            this.Source = Source;
            this.Filter = Filter;
        }

        public IEnumerable<IObjectBase> TopNodes
        {
            get { return this.Source.TopNodes.Where(this.Filter); }
        }

        public void Add(IObjectBase Node, IObjectBase Parent)
        {
            this.Source.Add(Node, Parent);
        }

        public IEnumerable<IObjectBase> GetParents(IObjectBase Node)
        {
            return this.Source.GetParents(Node);
        }
    }
}
