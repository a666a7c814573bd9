/*
 * Keeps a registry that maps an element property to a parser constructor. The static constructor
 * fills it once, before the class is first used, by scanning every assembly then loaded in the
 * current AppDomain for classes tagged with InputParserTypeAttribute. GetParser then builds a
 * fresh parser through reflection on each call, or returns null when no parser is registered for
 * the property. Assemblies loaded after that first use are not scanned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Management.ClientCommon
{
    public static class InputParserFactory
    {
        private static readonly IDictionary<ElementProperties, ConstructorInfo> parserCtors = new Dictionary<ElementProperties, ConstructorInfo>();
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(InputParserFactory));
                
        static InputParserFactory()
        {
            Type[] types;            
            foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetTypes can throw, for instance ReflectionTypeLoadException when some types
                    // fail to load; such an assembly is logged and skipped as a whole.
                    types = assembly.GetTypes();
                }
                catch (Exception e)
                {
                    logger.WarnFormat("Failed to load assembly: {0}, Error: {1}", assembly.FullName, e.Message);
                    continue;
                }

                foreach (var type in types)
                {
                    var attributes = type.GetCustomAttributes(typeof (InputParserTypeAttribute), false);
                    if (attributes.Length <= 0)
                    {
                        continue;
                    }

                    try
                    {

                        // Only a public parameterless constructor qualifies; a tagged class
                        // without one is logged and left out.
                        var ctor = type.GetConstructor(new Type[] {});
                        if (ctor == null)
                        {
                            logger.ErrorFormat("Failed creating input parser {0} because it is missing the proper ctor.", type);
                            continue;
                        }

                        // A second class tagged with the same property makes Add throw
                        // ArgumentException, which the catch below does not handle, so it escapes
                        // the static constructor.
                        parserCtors.Add(((InputParserTypeAttribute)attributes[0]).Property, ctor);
                    }
                    catch(TargetInvocationException e)
                    {
                        logger.Error("Failed creating filter input parser, skipping.", e);
                    } 
                }
            }
        }

        public static IInputParser GetParser(ElementProperties fieldName)
        {
            ConstructorInfo ctor;
            IInputParser ret = null;

            parserCtors.TryGetValue(fieldName, out ctor);
            
            if (ctor != null)
            {
                // Each call creates a new instance, so callers never share parser state.
                ret = (IInputParser) ctor.Invoke(new object[] {});
            }
            return ret;            
        }
    }

    /// <summary>
    /// Marks a parser class with the single element property it handles; it is not inherited, so
    /// each subclass must carry its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class InputParserTypeAttribute : Attribute
    {
        private readonly ElementProperties property;

        public InputParserTypeAttribute(ElementProperties property)
        {
            this.property = property;
        }

        public ElementProperties Property
        {
            get
            {
                return property;
            }
        }
    }
}
