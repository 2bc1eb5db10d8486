/*
 * Saves and loads the player as one binary-serialized file, player.dat, inside the folder given at
 * construction. Loading goes through PlayerBinder, which lets the formatter build only the types
 * it approves and fails the whole load otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Solnevex.Dravezo
{
    public class FileManager
    {
        private const string PlayerFileName = "player.dat";
        private String folder;

        public FileManager(string folder)
        {
            this.folder = folder;
        }

        public void SavePlayer(Player record)
        {
            string playerFile = Path.Combine(folder, PlayerFileName);
            // File.Create truncates the file, so a shorter save leaves no old trailing bytes.
            using (FileStream stream = File.Create(playerFile)) {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, record);
            }
        }

        public void SaveMap(Map record)
        {
            
        }

        public Player LoadPlayer()
        {
            string playerFile = Path.Combine(folder, PlayerFileName);
            using (FileStream stream = File.OpenRead(playerFile))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new PlayerBinder();
                // Returns null when the stream's root object is not a Player, because of the as
                // cast.
                return formatter.Deserialize(stream) as Player;
            }
        }

        public Map LoadMap()
        {
            Map result = null;
            return result;
        }

        /// <summary>
        /// Resolves each type name found in the stream and throws SerializationException for any
        /// that cannot be found or fails IsAllowed, which stops deserialization.
        /// </summary>
        internal sealed class PlayerBinder : SerializationBinder
        {
            private static readonly Assembly[] AllowedAssemblies =
            {
                typeof(Player).Assembly,
                typeof(Vector3).Assembly,
                typeof(ItemType).Assembly,
                typeof(InventoryRecord).Assembly
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // throwOnError is false, so an unknown name gives null and is reported through the
                // same exception below.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Unexpected type in player file: " + typeName);
                }
                return type;
            }

            /// <summary>
            /// Arrays are judged by their element type, and generic types pass only as List&lt;&gt;
            /// or Stack&lt;&gt; whose arguments all pass in turn, which is what lets
            /// Stack&lt;MapTransition&gt; and List&lt;InventoryRecord&gt; inside Player through.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    Type definition = type.GetGenericTypeDefinition();
                    if (definition != typeof(List<>) && definition != typeof(Stack<>))
                    {
                        return false;
                    }
                    return type.GetGenericArguments().All(IsAllowed);
                }
                // Primitives, string and DateTime are always allowed. Other types must come from one
                // of the listed assemblies.
                return type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || AllowedAssemblies.Contains(type.Assembly);
            }
        }
    }
}
