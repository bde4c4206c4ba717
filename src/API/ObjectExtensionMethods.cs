/*
 * Copies property values from one object onto another by reflection, so that a derived object
 * built from a base-type instance can take over its data. CopyPropertiesFrom pairs public
 * properties by equal name and type. MatchPropertiesFrom lets a child property name a differently
 * named parent property through MatchParentAttribute. Both read the runtime types of the two
 * objects and change only the first argument.
 */
using System;
using System.Linq;
using System.Reflection;


namespace IntegrationAPI.API
{
    /// <summary>
    /// Reflection oriented method to essentially clone properties from 
    /// one sub-type of an Object to another.
    /// </summary>
    public static class ObjectExtensionMethods
    {
            /// <summary>
            /// Marks a child property for MatchPropertiesFrom; the attribute may be placed on
            /// properties only.
            /// </summary>
            [AttributeUsage(AttributeTargets.Property)]
            public class MatchParentAttribute : Attribute
            {
                /// <summary>
                /// Name of the parent property whose value the marked property receives; it is
                /// compared case-sensitively.
                /// </summary>
                public readonly string ParentPropertyName;

                public MatchParentAttribute(string parentPropertyName)
                {
                    this.ParentPropertyName = parentPropertyName;
                }
            } //MatchParentAttribute

            /// <summary>
            /// For each public parent property, takes the first child property with the same name,
            /// the exact same type and a setter, then copies the value across. Parent properties
            /// with no such partner are skipped, and child properties without a partner keep their
            /// current values.
            /// </summary>
            public static void CopyPropertiesFrom(this object self, object parent)
            {
                var parentProperties = parent.GetType().GetProperties();
                var childProperties = self.GetType().GetProperties();

                foreach (var parentProperty in parentProperties)
                {
                    foreach (var childProperty in childProperties)
                    {
                        // Exact type equality means an int value does not feed an int? or object
                        // property.
                        if (parentProperty.Name == childProperty.Name && parentProperty.PropertyType == childProperty.PropertyType && childProperty.CanWrite)
                        {
                            childProperty.SetValue(self, parentProperty.GetValue(parent));
                            break;
                        }
                    }
                }
            } //CopyPropertiesFrom

            /// <summary>
            /// Makes properties annotated with the "MatchParentAttribute" applied to the child,
            /// and the "ParentPropertyName" Matching some actual Property in the parent object
            /// to have "Matching" properties
            /// </summary>
            /// <param name="self"></param>
            /// <param name="parent"></param>
            public static void MatchPropertiesFrom(this object self, object parent)
            {
                var childProperties = self.GetType().GetProperties();

                foreach (var childProperty in childProperties)
                {
                    object[] attributesArray = childProperty.GetCustomAttributes(typeof(MatchParentAttribute), true);
                    var hasAttributes = false;
                    MatchParentAttribute matchParentAttribute = null;
                    foreach (object item in attributesArray)
                    {
                        // Only an attribute whose runtime type is exactly MatchParentAttribute
                        // counts, and the first one found is used.
                        if (item.GetType() == typeof(MatchParentAttribute))
                        {
                            hasAttributes = true;
                            matchParentAttribute = (MatchParentAttribute)item;
                            break;
                        }
                    }

                    if (hasAttributes)
                    {
                        var parentProperties = parent.GetType().GetProperties();
                        object parentValue = null;
                        foreach (var parentProperty in parentProperties)
                        {
                            if (parentProperty.Name == matchParentAttribute.ParentPropertyName && parentProperty.PropertyType == childProperty.PropertyType)
                            {
                                parentValue = parentProperty.GetValue(parent);
                            }
                        }
                        // Runs even when no parent property matched the name and type, so the
                        // child property is then written with null rather than left unchanged.
                        childProperty.SetValue(self, parentValue);
                    }
                } //foreach childProperties
            } //MatchPropertiesFrom
        } //class ObjectExtensionMethods
    } //namespace
