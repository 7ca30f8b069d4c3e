using System;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

using System.Windows;
using System.Windows.Markup.Localizer;

namespace DorleLix
{
    /// <summary>
    /// Answers BamlLocalizer's questions about element and property localizability by reflecting
    /// over the types. Lookups try the assemblies passed in first, then the WPF assemblies, which
    /// are loaded by name on demand.
    /// </summary>
    public class BamlLocalizabilityByReflection : BamlLocalizabilityResolver
    {
        /// <summary>
        /// Must stay lower case and sorted ascending, because GetType finds entries with
        /// Array.BinarySearch on a lower-cased short name. Index i here matches index i in
        /// _wellKnownAssemblies.
        /// </summary>
        static string[] _wellKnownAssemblyNames = new string[] { "presentationcore", "presentationframework", "windowsbase" };
        /// <summary>
        /// Filled lazily, and static, so a WPF assembly loaded by one resolver instance is reused
        /// by every other instance.
        /// </summary>
        static Assembly[] _wellKnownAssemblies = new Assembly[_wellKnownAssemblyNames.Length];
        
        /// <summary>
        ///     Construct a resolver to answer localizability questions
        /// </summary>
        /// <param name="assemblies">Optional list of assemblies to keep reference of</param>
        public BamlLocalizabilityByReflection(params Assembly[] assemblies)
        {
            // A null array leaves _assemblies null, and every later lookup checks for that. An
            // empty array gives an empty dictionary.
            if (assemblies != null)
            {
                _assemblies = new Dictionary<string, Assembly>(assemblies.Length);

                for (int i = 0; i < assemblies.Length; i++)
                {
                    if (assemblies[i] != null)
                    {
                        // Keyed by full display name, so GetType only matches an assembly name
                        // given in exactly that form. Null entries are skipped, and a repeated
                        // full name keeps the last assembly.
                        _assemblies[assemblies[i].GetName().FullName] = assemblies[i];
                    }
                }
            }

            // The cache belongs to this instance and is never cleared.
            _typeCache = new Dictionary<string, Type>(32);
        }

        private Dictionary<string, Assembly> _assemblies;

        ///<summary>
        /// Retieve localizabilty for an element (eg. Button)
        ///</summary>
        ///<remarks>
        /// If the assembly or type can't be found, return null (unknow type)
        ///</remarks>
        public override ElementLocalizability GetElementLocalizability(string assembly, string className)
        {
            // An object is always returned. Its Attribute stays null when the type cannot be
            // resolved.
            ElementLocalizability elementLocalizability = new ElementLocalizability();

            Type type = GetType(assembly, className);
            
            if (type != null)
            {
                elementLocalizability.Attribute = GetLocalizabilityFromType(type);
            }
            
            // Get formatting tag from class name
            int index = Array.IndexOf(FormattedElements, className);
            // The tag depends only on the exact, case-sensitive class name, so it is set even when
            // the type did not resolve.
            if (index >= 0)
            {
                // FormattedElements and FormattingTag are parallel arrays: Bold at index 0 maps to
                // "b" at index 0. Reordering either one breaks both directions of the mapping.
                elementLocalizability.FormattingTag = FormattingTag[index];
            }

            return elementLocalizability;
        }

        /// <summary>
        ///     Retrieve localizability for a property on an element.
        /// </summary>
        /// <param name="assembly">Name of the assembly where the element is defined</param>
        /// <param name="className">Name of the element (eg. Button)</param>
        /// <param name="property">Property (eg. Content)</param>
        /// <returns>Localizabilty for that property, or null if the type can't be found</returns>
        public override LocalizabilityAttribute GetPropertyLocalizability(string assembly, string className, string property)
        {
            LocalizabilityAttribute localizability = null;
            
            // Determine declared type
            Type type = GetType(assembly, className);
            
            // An unresolved type yields null.
            if (type != null)
            {
                // Determine property - could be a CLR property or an attached property
                Type clrPropertyType = null;
                Type attachedPropertyType = null;

                // First, search CLR
                
                GetLocalizabilityForClrProperty(property, type, out localizability, out clrPropertyType);
                
                // Try for a attached property
                if (localizability == null)
                {
                    // The attached-property search runs only when the CLR search found no
                    // attribute, even if a CLR property of that name exists. Attributes on the CLR
                    // property therefore take precedence.
                    GetLocalizabilityForAttachedProperty(property, type, out localizability, out attachedPropertyType);
                }

                // Otherwise get default from property type
                if (localizability == null)
                {
                    // A CLR property's type wins over the attached property's type. If neither was
                    // found, GetLocalizabilityFromType(null) returns null.
                    localizability = (clrPropertyType != null) ? GetLocalizabilityFromType(clrPropertyType) : GetLocalizabilityFromType(attachedPropertyType);
                }
            }

             return localizability;
        }

        ///<summary>
        /// Resolve a formatting tag (like b or i) to a class name (like System.Windows.Documents.Bold)
        ///</summary>
        public override string ResolveFormattingTagToClass(string formattingTag)
        {
            int index = Array.IndexOf(FormattingTag, formattingTag);
            // The match is exact and case-sensitive, so "B" does not resolve to Bold.
            if (index >= 0)
            {
                return FormattedElements[index];
            }
            return null;
        }

        ///<summary>
        /// Resolve Assembly from type name
        ///</summary>
        public override string ResolveAssemblyFromClass(string className)
        {
            // First search for type in our well known assemblies
            for (int i = 0; i < _wellKnownAssemblies.Length; i++)
            {
                // The WPF assemblies are searched before the optional ones, so a class name
                // defined in both resolves to the WPF assembly.
                if (_wellKnownAssemblies[i] == null)
                {
                    // NOTE: Assemblies MUST be loaded by name instead of Assembly.LoadFrom to avoid dual instances
                    _wellKnownAssemblies[i] = Assembly.Load(GetCompatibleAssemblyName(_wellKnownAssemblyNames[i]));
                }

                if (_wellKnownAssemblies[i] != null && _wellKnownAssemblies[i].GetType(className) != null)
                {
                    return _wellKnownAssemblies[i].GetName().FullName;
                }
            }

            // Second, check the optional assemblies
            if (_assemblies != null)
            {
                // Dictionary enumeration order is undefined, so if several optional assemblies
                // define the class, which one is reported is not fixed.
                foreach (KeyValuePair<string, Assembly> item in _assemblies)
                {
                    if (item.Value.GetType(className) != null)
                    {
                        return item.Value.GetName().FullName;
                    }
                }
            }

            return null;
        }

        //------------------------------------------------------
        //
        //  Private Methods
        //
        //------------------------------------------------------

        private Dictionary<string, Type> _typeCache;

        /// <summary>
        /// Load type from an assembly
        /// </summary>
        private Type GetType(string assemblyName, string className)
        {
            // These checks run only in debug builds.
            Debug.Assert(!(className == null), "classname can't be null");
            Debug.Assert(!(assemblyName == null), "Assembly name can't be null");

            // Build a key for type cache lookup
            string acn = assemblyName + ":" + className;
            
            // Lookup prior types
            if (_typeCache.ContainsKey(acn))
            {
                // ContainsKey is true for cached null values too, so a failed lookup is remembered
                // and never retried.
                return _typeCache[acn];
            }

            Type type;  // type
            Assembly assembly = null; // assembly for lookup

            // First, attempt to resolve from our optional list first
            if (_assemblies != null && _assemblies.ContainsKey(assemblyName))
            {
                // The requested name must equal the assembly's full display name exactly.
                assembly = _assemblies[assemblyName];
            }

            // Then, process the well known assembly list
            if (assembly == null)
            {
                int index = Array.BinarySearch(_wellKnownAssemblyNames, GetAssemblyShortName(assemblyName).ToLower(CultureInfo.InvariantCulture)); // must be lower case (like all well known dlls)
                if (index >= 0)
                {
                    // IMPORTANT: Cache discovered assembly for future lookup

                    if (_wellKnownAssemblies[index] == null)
                    {
                        // NOTE: Assemblies MUST be loaded by name instead of Assembly.LoadFrom to avoid dual instances
                        _wellKnownAssemblies[index] = Assembly.Load(GetCompatibleAssemblyName(_wellKnownAssemblyNames[index]));
                    }
                    // The installed WPF assembly is loaded, whatever version the BAML names. Because
                    // the slot is static, it serves every later request.
                    assembly = _wellKnownAssemblies[index];
                }
            }

            // Lookup type from discovered names
            if (assembly != null)
            {
                // Still null when the assembly does not define the class.
                type = assembly.GetType(className);
            }
            else
            {
                type = null;    // couldn't find assembly, type
            }

            // Add to loaded types
            _typeCache[acn] = type;

            return type;
        }

        // Helper to convert full assembly name into a short name
        private static string GetAssemblyShortName(string assemblyFullName)
        {
            // Length without version, public key, etc...
            int length = assemblyFullName.IndexOf(',');
            if (length > 0)
            {
                return assemblyFullName.Substring(0, length);
            }
            return assemblyFullName;
        }

        // Build compatible assembly name
        private static string GetCompatibleAssemblyName(string shortName)
        {
            // Look for an instance we already loaded - this will preserve the same version and public key information
            AssemblyName assemblyName = null;
            // Only the Name is replaced, so version, culture and public key token come from the
            // first WPF assembly already loaded. This relies on the three WPF assemblies sharing
            // that identity.
            for (int i = 0; i < _wellKnownAssemblies.Length; i++)
            {
                if (_wellKnownAssemblies[i] != null)
                {
                    assemblyName = _wellKnownAssemblies[i].GetName();
                    assemblyName.Name = shortName;
                    break;  // finished
                }
            }

            // Nothing is loaded yet, so the identity is taken from the assembly defining
            // BamlLocalizer instead.
            if (assemblyName == null)
            {
                // Couldn't find one, take version and public key from the assembly holding BamlLocalizer
                Assembly assembly = typeof(BamlLocalizer).Assembly;
                assemblyName = assembly.GetName();
                assemblyName.Name = shortName;
            }
            // Returns the display form: the name, then version, culture and public key token.
            return assemblyName.ToString(); // return full assembly name
        }

        // Determine localizability from a type declaration
        private LocalizabilityAttribute GetLocalizabilityFromType(Type type)
        {
            // Returning null lets callers pass an unresolved property type straight through.
            if (type == null)
                return null;

            // Search for localizability declaration
            object[] attributes = type.GetCustomAttributes(TypeOfLocalizabilityAttribute, true);
            // With inherit set to true, an attribute on a base class also counts. With none found,
            // the type-based defaults in DefaultAttributes apply.
            if (attributes.Length == 0)
            {
                return DefaultAttributes.GetDefaultAttribute(type);
            }
            else
            {
                Debug.Assert(attributes.Length == 1, "Should have only 1 localizability attribute");
                return (LocalizabilityAttribute)attributes[0];
            }
        }

        // Determine localizabilty of a CLR property.  If the property is not defined, return null.
        private void GetLocalizabilityForClrProperty(string propertyName, Type owner, out LocalizabilityAttribute localizability, out Type propertyType)
        {
            // Initialize output
            localizability = null;
            propertyType = null;

            // Retrieve type property.  Get localizability from attributes on that PropertyInfo
            PropertyInfo pi = owner.GetProperty(propertyName);
            // GetProperty(string) sees only public members.
            if (pi == null)
            {
                return; // Property not defined
            }

            // Set even when no attribute is found, so the caller can fall back to defaults based
            // on the property type.
            propertyType = pi.PropertyType; // output property type

            object[] attributes = pi.GetCustomAttributes(TypeOfLocalizabilityAttribute, true);
            if (attributes.Length == 0)
            {
                return; // use defaulting rules
            }
            else
            {
                Debug.Assert(attributes.Length == 1, "Should have only 1 localizability attribute");
                localizability = (LocalizabilityAttribute)attributes[0];
            }
        }

        // Determine localizabilty of an attached property
        private void GetLocalizabilityForAttachedProperty(string propertyName, Type owner, out LocalizabilityAttribute localizability, out Type propertyType)
        {
            // Initialize output
            localizability = null;
            propertyType = null;
            
            // Determine DependencyProperty
            DependencyProperty dp = DependencyPropertyFromName(propertyName, owner);
            if (dp == null)
            {
                return; // No dependency property found
            }
            
            // Set before the attribute lookup, so the caller can default from the type even when
            // the field has no attribute.
            propertyType = dp.PropertyType;

            // Retrieve type's fieldInfo
            FieldInfo fi = dp.OwnerType.GetField(dp.Name + "Property",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            // The field is looked up on dp.OwnerType under the registered name plus "Property",
            // not on the element type. This assumes the conventional field naming.
            Debug.Assert(fi != null);

            // Get localizabilty from attributes on that FieldInfo
            object[] attributes = fi.GetCustomAttributes(TypeOfLocalizabilityAttribute, true);
            if (attributes.Length == 0)
            {
                return; // use defaulting rules
            }
            else
            {
                Debug.Assert(attributes.Length == 1, "Should have only 1 localizability attribute");
                localizability = (LocalizabilityAttribute)attributes[0];
            }
        }

        // Get dependency property from name and type
        private DependencyProperty DependencyPropertyFromName(string propertyName, Type propertyType)
        {
            // Get FieldInfo from type
            FieldInfo fieldInfo = propertyType.GetField(propertyName + "Property",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);

            // Retrieve DependencyProperty from Field, or return null
            return (fieldInfo != null) ? fieldInfo.GetValue(null) as DependencyProperty : null;
        }

        // Element to formatting tag
        static string[] FormattedElements = new string[]
        {
            "System.Windows.Documents.Bold",
            "System.Windows.Documents.Hyperlink",
            "System.Windows.Documents.Inline",
            "System.Windows.Documents.Italic",
            "System.Windows.Documents.SmallCaps",
            "System.Windows.Documents.Subscript",
            "System.Windows.Documents.Superscript",
            "System.Windows.Documents.Underline"
        };

        // Formatting tag
        static string[] FormattingTag = new string[]
        {
            "b",
            "a",
            "in",
            "i",
            "small",
            "sub",
            "sup",
            "u"
        };

        /// <summary>
        /// Cached once so the attribute lookups do not repeat typeof.
        /// </summary>
        static Type TypeOfLocalizabilityAttribute = typeof(LocalizabilityAttribute);
    }
}
