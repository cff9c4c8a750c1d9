/*
 * Limits BinaryFormatter reads to a fixed list of types: each requested name is resolved with its
 * assembly and rejected with SerializationException unless it matches one listed type exactly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AnalyticsEngineNET
{
    // Lets BinaryFormatter read back only the types of an archived List<EventArchive>.
    sealed class EventArchiveBinder : SerializationBinder
    {
        /// <summary>
        /// The default string comparer's runtime type is listed because a serialized Dictionary
        /// carries its comparer.
        /// </summary>
        static readonly Type[] ArchiveTypes =
        {
            typeof(List<EventArchive>), typeof(EventArchive),
            typeof(Dictionary<string, string>), typeof(Dictionary<string, double>),
            typeof(KeyValuePair<string, string>), typeof(KeyValuePair<string, double>),
            EqualityComparer<string>.Default.GetType()
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type.GetType returns null for a name it cannot resolve, and null is not in the list,
            // so that throws as well.
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (Array.IndexOf(ArchiveTypes, type) < 0)
                throw new SerializationException("Not an event archive type: " + typeName);
            return type;
        }
    }
}
