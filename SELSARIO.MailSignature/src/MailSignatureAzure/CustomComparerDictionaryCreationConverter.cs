using Newtonsoft.Json.Converters;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MailSignatureAzure
{
    /// <summary>
    /// JSON keeps a dictionary's entries but not its comparer. When reading, this creates every
    /// dictionary keyed by T with the given comparer (for example case-insensitive lookup names),
    /// then lets the serializer fill it. Writing is left to the serializer.
    /// </summary>
    public class CustomComparerDictionaryCreationConverter<T> : CustomCreationConverter<IDictionary>
    {
        private readonly IEqualityComparer<T> m_comparer;

        public CustomComparerDictionaryCreationConverter(IEqualityComparer<T> comparer)
        {
            m_comparer = comparer;
        }

        /// <summary>
        /// Dictionaries whose key type is T and that can be built with an IEqualityComparer&lt;T&gt;.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(IDictionary).IsAssignableFrom(objectType)
                && objectType.IsGenericType
                && objectType.GetGenericArguments()[0] == typeof(T)
                && objectType.GetConstructor(new Type[] { typeof(IEqualityComparer<T>) }) != null;
        }

        public override IDictionary Create(Type objectType)
        {
            return (IDictionary)Activator.CreateInstance(objectType, m_comparer);
        }
    }
}
