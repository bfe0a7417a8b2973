/*
 * Collects, once per process, the types from every assembly loaded in the current app domain into
 * the shared AllTypes list. Later calls to Ensure do nothing, so assemblies loaded afterwards are
 * never added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuabeVio.MissionControl.Reflection
{
    public static class ReflectionManager
    {
        public static List<Type> AllTypes = new();
        private static bool AllTypesLoaded = false;

        public static void Ensure()
        {
            // Walk every assembly the launcher can see and collect its types, so code can be found by namespace or name.
            if (AllTypesLoaded == false)
            {
                AllTypes.Clear();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        AllTypes.AddRange(assembly.GetTypes());
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // When some types cannot load, GetTypes throws, but the exception still
                        // holds the types that did load. The slots that failed are null and are
                        // skipped.
                        foreach (var type in ex.Types)
                        {
                            if (type != null)
                            {
                                AllTypes.Add(type);
                            }
                        }
                    }
                }
                AllTypesLoaded = true;
            }
        }
    }
}
