// Stand-in for the host's attribute storage (NorleZo.Fundamentals.Attributes); not the real
// library, a small working store of typed attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace NorleZo.Fundamentals.Attributes
{
    /// <summary>
    /// Holds at most one attribute per type. Changes are published as the set of changed types,
    /// once per change or once per BeginEdit/EndEdit block; nothing is replayed on subscribe.
    /// </summary>
    public class AttributeStorage
    {
        private readonly object gate = new object();
        private readonly Dictionary<Type, object> attributes = new Dictionary<Type, object>();
        private readonly HashSet<Type> pendingChanges = new HashSet<Type>();
        private readonly Subject<IEnumerable<Type>> attributesChanged = new Subject<IEnumerable<Type>>();
        private int editDepth;

        public AttributeStorage()
        {
        }

        /// <summary>
        /// Creates an independent storage holding the same attributes.
        /// </summary>
        public AttributeStorage(AttributeStorage source)
        {
            lock (source.gate)
            {
                foreach (KeyValuePair<Type, object> attribute in source.attributes)
                {
                    attributes.Add(attribute.Key, attribute.Value);
                }
            }
        }

        public IObservable<IEnumerable<Type>> AttributesChangedObservable => attributesChanged.AsObservable();

        /// <summary>
        /// All attributes held, for copying and storing.
        /// </summary>
        public IEnumerable<object> Attributes
        {
            get
            {
                lock (gate)
                {
                    return attributes.Values.ToList();
                }
            }
        }

        public void BeginEdit()
        {
            lock (gate)
            {
                editDepth++;
            }
        }

        public void EndEdit()
        {
            lock (gate)
            {
                editDepth = Math.Max(0, editDepth - 1);
            }

            publish();
        }

        /// <summary>
        /// Replaces the attribute of the same type.
        /// </summary>
        public void SetAttribute<T>(T attribute)
        {
            lock (gate)
            {
                attributes[attribute.GetType()] = attribute;
                pendingChanges.Add(attribute.GetType());
            }

            publish();
        }

        public void RemoveAttribute<T>()
        {
            lock (gate)
            {
                if (attributes.Remove(typeof(T)))
                {
                    pendingChanges.Add(typeof(T));
                }
            }

            publish();
        }

        public bool HasAttribute<T>()
        {
            lock (gate)
            {
                return attributes.ContainsKey(typeof(T));
            }
        }

        /// <summary>
        /// Returns the attribute of the type, or null when there is none.
        /// </summary>
        public T GetAttribute<T>() where T : class
        {
            lock (gate)
            {
                return attributes.TryGetValue(typeof(T), out object attribute) ? (T)attribute : null;
            }
        }

        private void publish()
        {
            List<Type> changes;
            lock (gate)
            {
                if (editDepth > 0 || pendingChanges.Count == 0)
                {
                    return;
                }

                changes = pendingChanges.ToList();
                pendingChanges.Clear();
            }

            attributesChanged.OnNext(changes);
        }
    }
}
