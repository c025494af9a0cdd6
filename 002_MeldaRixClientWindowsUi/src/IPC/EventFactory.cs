/*
 * Maps registered type full names to types and deserializes JSON text into an instance of the
 * named type with Newtonsoft.Json. A single process-wide instance is created lazily through
 * Instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    class EventFactory
    {
        public static EventFactory Instance
        {
            get
            {
                // Double-checked locking: the outer null test skips the lock once the instance
                // exists, and the inner test stops two racing threads from both creating one.
                if (instance == null)
                {
                    lock (Locker)
                    {
                        if (instance == null)
                        {
                            instance = new EventFactory();
                        }
                    }
                }
                return instance;
            }
        }

        private EventFactory()
        {
        }

        /// <summary>
        /// Keyed by Type.FullName, so callers must pass the namespace-qualified name; lookups are
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Type> registeredType = new Dictionary<string, Type>();

        static private string LogTag = "[EventFactory]";

        private void Register<T>()
        {
            Type type = typeof(T);
            // Add throws if the same type is registered twice.
            registeredType.Add(type.FullName, type);
        }

        public object Create(string typeName, string jsonData)
        {
            // An unknown name throws instead of returning null, and a null typeName throws from
            // TryGetValue.
            if (!registeredType.TryGetValue(typeName, out Type type))
            {
                throw new Exception(LogTag + " Unregistered type [" + typeName + "]");
            }

            return JsonConvert.DeserializeObject(jsonData, type);
        }

        private static readonly object Locker = new Object();
        private static EventFactory instance = null;
    }
}
