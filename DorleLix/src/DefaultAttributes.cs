/*
 * Supplies fallback localizability for types that carry no LocalizabilityAttribute. A static
 * table, filled once by the static constructor, maps bool, char and the numeric types to category
 * None and unreadable, and Uri to category None and unmodifiable. Every lookup returns a new
 * attribute, so a caller can change the result without touching the table.
 */
using System;
using System.Collections.Generic;
using System.Windows;


namespace DorleLix
{
    static class DefaultAttributes
    {
        /// <value>List of well known types</value>
        static Dictionary<object, LocalizabilityAttribute> DefinedAttributes;
        
        /// <summary>
        /// Get default localizability for a type
        /// </summary>
        /// <param name="type">Metadata type to search for</param>
        /// <returns>LocalizabilityAttribute with default value</returns>
        internal static LocalizabilityAttribute GetDefaultAttribute(object type)
        {
            // The key is an object so that any value can be passed, but only Type keys are ever
            // stored.
            if (DefinedAttributes.ContainsKey(type))
            {
                //return new copy
                LocalizabilityAttribute attr = DefinedAttributes[type];
                // The copy carries the three settings the table uses: Category, Readability and
                // Modifiability.
                return new LocalizabilityAttribute(attr.Category) { Readability = attr.Readability, Modifiability = attr.Modifiability };
            }

            Type realType = type as Type;
            // Value types missing from the table, such as an enum or DateTime, inherit their
            // category but cannot be modified.
            if ((realType != null) && (realType.IsValueType))
            {
                return new LocalizabilityAttribute(LocalizationCategory.Inherit) { Modifiability = Modifiability.Unmodifiable };
            }

            // Reference types and arguments that are not a Type fall through to category Inherit
            // with the other settings left at their defaults.
            return DefaultAttribute;
        }

        // default localizability
        internal static LocalizabilityAttribute DefaultAttribute
        {
            get
            {                
                return new LocalizabilityAttribute(LocalizationCategory.Inherit);
            }
        }

        static DefaultAttributes()
        {
            DefinedAttributes = new Dictionary<object, LocalizabilityAttribute>(32);

            // One instance is shared by all thirteen primitive entries; GetDefaultAttribute copies
            // it, so callers never receive the shared object.
            LocalizabilityAttribute localizability = new LocalizabilityAttribute(LocalizationCategory.None);
            localizability.Readability = Readability.Unreadable;

            LocalizabilityAttribute localizability2 = new LocalizabilityAttribute(LocalizationCategory.None);
            localizability2.Modifiability = Modifiability.Unmodifiable;

            // All primitive types are unlocalizable
            DefinedAttributes.Add(typeof(bool), localizability);
            DefinedAttributes.Add(typeof(byte), localizability);
            DefinedAttributes.Add(typeof(sbyte), localizability);
            DefinedAttributes.Add(typeof(char), localizability);
            DefinedAttributes.Add(typeof(decimal), localizability);
            DefinedAttributes.Add(typeof(double), localizability);
            DefinedAttributes.Add(typeof(float), localizability);
            DefinedAttributes.Add(typeof(int), localizability);
            DefinedAttributes.Add(typeof(uint), localizability);
            DefinedAttributes.Add(typeof(long), localizability);
            DefinedAttributes.Add(typeof(ulong), localizability);
            DefinedAttributes.Add(typeof(short), localizability);
            DefinedAttributes.Add(typeof(ushort), localizability);

            // Uris are unmodifiable
            DefinedAttributes.Add(typeof(Uri), localizability2);
        }
    }
}
