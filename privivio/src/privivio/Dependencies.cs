using System;
using System.Collections.Generic;

namespace privivio
{
    // simple dependency lookup, for when you just need a global access point and Unity's set up isn't supporting your needs
    public static class Dependencies
    {
        /// <summary>
        /// Keyed by the generic type argument, not the runtime type, so Get must ask for the same
        /// type that was registered.
        /// </summary>
        private static readonly Dictionary<Type, object> items = new Dictionary<Type, object>();

        public static void Register<T>(T item)
        {
            // Dictionary.Add throws on a second registration of the same type.
            items.Add(typeof(T), item);
        }

        public static void Unregister<T>(T item)
        {
            // Removes whatever is stored for the type; the passed item is not compared.
            items.Remove(typeof(T));
        }

        public static T Get<T>()
        {
            if (items.TryGetValue(typeof(T), out var dependency))
            {
                return (T)dependency;
            }

            throw new Exception($"Instance of '{typeof(T)}' not found in dependencies");
        }
    }
}
