// Part of the stand-ins (not the vendor's code): the machine file, named by the environment
// variable PSDR_MACHINE, holds the state of the Windows machine that the stand-ins play. Every
// call reads it afresh; a change reads it, sets one key and writes it back.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    internal static class Machine
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });

        private static string FileName => Environment.GetEnvironmentVariable("PSDR_MACHINE");

        /// <summary>The whole machine; an unset or missing file is an empty machine.</summary>
        internal static JObject Read()
        {
            return File.Exists(FileName) ? JObject.Parse(File.ReadAllText(FileName)) : new JObject();
        }

        /// <summary>The value under key, or the type's default when the machine has none.</summary>
        internal static T Get<T>(string key)
        {
            JToken value = Read()[key];
            return value == null ? default : value.ToObject<T>(Serializer);
        }

        internal static void Set(string key, object value)
        {
            JObject machine = Read();
            machine[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
            File.WriteAllText(FileName, machine.ToString());
        }
    }
}
