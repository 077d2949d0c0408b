// Stand-in for the fastJSON library, which the package registry does not serve: only the members
// that the sync module calls, handing the work on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace fastJSON
{
    public class JSONParameters
    {
        /// <summary>Write fields whose value is null.</summary>
        public bool SerializeNullValues = true;
        /// <summary>Write and read type names beside the values.</summary>
        public bool UseExtensions = true;
        /// <summary>Create objects without running their constructors when reading.</summary>
        public bool ParametricConstructorOverride = false;
    }

    public static class JSON
    {
        public static string ToNiceJSON(object obj, JSONParameters param)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented, Settings(param));
        }

        public static T ToObject<T>(string json, JSONParameters param)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings(param));
        }

        private static JsonSerializerSettings Settings(JSONParameters param)
        {
            return new JsonSerializerSettings
            {
                NullValueHandling = param.SerializeNullValues ? NullValueHandling.Include : NullValueHandling.Ignore,
                TypeNameHandling = param.UseExtensions ? TypeNameHandling.Objects : TypeNameHandling.None,
                ContractResolver = new ContractResolver(param.ParametricConstructorOverride)
            };
        }

        /// <summary>Public fields only, as fastJSON writes them; objects made without a constructor on request.</summary>
        private class ContractResolver : DefaultContractResolver
        {
            private readonly bool _skipConstructors;

            public ContractResolver(bool skipConstructors) { _skipConstructors = skipConstructors; }

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return base.GetSerializableMembers(objectType).FindAll(member => member is FieldInfo);
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (_skipConstructors)
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                return contract;
            }
        }
    }
}
