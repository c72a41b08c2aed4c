/*
 * Base for data models built from a SteamKit2 KeyValue tree. It keeps the given node's children
 * and offers lookups by name, ignoring case, for a child, the child's value or the child's own
 * children. Derived classes write differences into the shared StringBuilder, for example during
 * Equals. GetChangeLog joins that text with the change logs of each public property that is itself
 * a model, and of the models found inside non-string collections, recursing through nested models.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using log4net;
using SteamKit2;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract]
    public abstract class SteamKit2DataModelBase
    {
        protected readonly ILog Logger;
        /// <summary>
        /// Null when the model is built with a null parent or with the parameterless constructor;
        /// lookups then return null or an empty list.
        /// </summary>
        private readonly List<KeyValue> children;
        /// <summary>
        /// Protected and assignable so derived Equals methods can replace it before each
        /// comparison.
        /// </summary>
        protected StringBuilder StringBuilder = new StringBuilder();

        protected SteamKit2DataModelBase(KeyValue parent, ILog logger) : this(parent)
        {
            Logger = logger;
        }

        private SteamKit2DataModelBase(KeyValue parent)
        {
            if (parent != null)
            {
                // The field holds the parent's list reference itself; no copy is made.
                children = parent.Children;
            }
        }

        protected SteamKit2DataModelBase()
        {
        }

        protected List<KeyValue> Children
        {
            get
            {
                return children;
            }
        }

        /// <summary>
        /// The text comes out in this order: this model's own text first, then each nested model's
        /// log in the order GetProperties returns the properties, applied recursively.
        /// </summary>
        public string GetChangeLog()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringBuilder);
            List<SteamKit2DataModelBase> modelBaseProperties = getAllSteamKit2DataModelBaseProperties();
            foreach (SteamKit2DataModelBase model in modelBaseProperties)
            {
                string changeLog = model.GetChangeLog();
                stringBuilder.Append(changeLog);
            }

            return stringBuilder.ToString();
        }

        protected void AppendToStringBuilder(string propertyName, string current, string updated)
        {
            StringBuilder.AppendLine(string.Format("this {0}: {1} compared to {2}", propertyName, current, updated));
        }

        protected KeyValue GetChildKeyValueWithName(string name)
        {
            KeyValue keyValue = null;
            // Guards against the null list left by null-parent or parameterless construction.
            if (Children == null || !Children.Any())
            {
                return null;
            }

            // When several children share a name, the first one in list order wins.
            IEnumerable<KeyValue> keyValueChildrenWithMatchedName = Children.Where(n => n.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                .ToArray();
            if (keyValueChildrenWithMatchedName.Any())
            {
                keyValue = keyValueChildrenWithMatchedName.FirstOrDefault();
            }

            return keyValue;
        }

        protected List<KeyValue> GetGrandChildrenKeyValuesFromChildWithName(string name)
        {
            List<KeyValue> grandChildren = new List<KeyValue>();
            KeyValue keyValue = GetChildKeyValueWithName(name);
            if (keyValue != null)
            {
                // When the child is missing, a new empty list is returned rather than null.
                grandChildren = keyValue.Children;
            }

            return grandChildren;
        }

        protected string GetValueOfChildWithName(string name)
        {
            string value = null;
            KeyValue keyValue = GetChildKeyValueWithName(name);
            // An empty value is returned as null, so callers see a single absent state.
            if (keyValue != null && !string.IsNullOrEmpty(keyValue.Value))
            {
                value = keyValue.Value;
            }
            return value;
        }

        private List<SteamKit2DataModelBase> getAllSteamKit2DataModelBaseProperties()
        {
            // Only public instance properties are read, including inherited ones.
            List<PropertyInfo> properties = this.GetType().GetProperties().ToList();
            List<SteamKit2DataModelBase> modelBases = new List<SteamKit2DataModelBase>();
            Type dataModelType = typeof(SteamKit2DataModelBase);
            Type enumerableInterfaceType = typeof(IEnumerable);
            Type stringType = typeof(string);
            foreach (PropertyInfo property in properties)
            {
                object propertyObject = property.GetValue(this, null);
                if (propertyObject == null)
                {
                    continue;
                }

                // A model that is also a collection is excluded here, so it falls to the
                // collection branch and only its items are visited.
                if (dataModelType.IsInstanceOfType(propertyObject) &&
                    !enumerableInterfaceType.IsInstanceOfType(propertyObject))
                {
                    if (propertyObject is SteamKit2DataModelBase baseModel)
                    {
                        modelBases.Add(baseModel);
                    }
                }
                else if (!stringType.IsInstanceOfType(propertyObject) &&
                         enumerableInterfaceType.IsInstanceOfType(propertyObject))
                {
                    foreach (object listItem in (IEnumerable)propertyObject)
                    {
                        if (dataModelType.IsInstanceOfType(listItem))
                        {
                            modelBases.Add((SteamKit2DataModelBase) listItem);
                        }
                    }
                }
            }

            return modelBases;
        }
    }
}
