/*
 * Converts messages to and from a compact binary form using reflection. Serialize writes the type
 * byte from the Types map and then walks the object. The receiver calls ReadType first and then
 * Deserialize with the matching class, which must mirror the writer exactly, since the stream
 * carries no field names. Member lists are cached per type under a lock and sorted by metadata
 * token, so sender and receiver need message types with matching member layouts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Elbevo.Core.Networking.Types.Game;
using Elbevo.Core.Networking.Types.Lobby;

namespace Elbevo.Core.Networking
{
    /// <summary>
    /// The binary form of the messages: the MessageType byte, then the message's public fields
    /// and settable properties in declaration order, recursively (classes with a presence flag,
    /// arrays and lists with a length, -1 for null). Two-dimensional arrays (the height maps)
    /// are not sent.
    /// </summary>
    public static class MessageSerializer
    {
        /// <summary>
        /// A message type that is not listed here makes Serialize throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Type, MessageType> Types = new Dictionary<Type, MessageType>
        {
            { typeof(SendHelloMessage), MessageType.SendHello },
            { typeof(SendPlayerJoinedMessage), MessageType.SendPlayerJoined },
            { typeof(SendPlayerLeftMessage), MessageType.SendPlayerLeft },
            { typeof(SendGameInitMessage), MessageType.SendGameInit },
            { typeof(GoMessage), MessageType.SendGo },
            { typeof(EndGameMessage), MessageType.EndGame },
            { typeof(BroadcastGameStateMessage), MessageType.SendState },
            { typeof(NotifyIsReadyMessage), MessageType.NotifyIsReady },
            { typeof(ReplicateData), MessageType.Replicate }
        };

        private static readonly Dictionary<Type, MemberInfo[]> Members = new Dictionary<Type, MemberInfo[]>();

        public static byte[] Serialize(object message)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)Types[message.GetType()]);
                Write(writer, message.GetType(), message);
            }
            // Disposing the writer also closes the MemoryStream, but ToArray still works on a
            // closed MemoryStream.
            return stream.ToArray();
        }

        /// <summary>Reads a packet's type; the reader is then at the message body.</summary>
        public static MessageType ReadType(BinaryReader reader) => (MessageType)reader.ReadByte();

        public static T Deserialize<T>(BinaryReader reader) => (T)Read(reader, typeof(T));

        private static void Write(BinaryWriter w, Type t, object v)
        {
            // Enums are written as their underlying integer, so a byte-backed enum costs one byte.
            if (t.IsEnum) { Write(w, Enum.GetUnderlyingType(t), Convert.ChangeType(v, Enum.GetUnderlyingType(t))); return; }
            // Only these primitives are supported; long, double or char fall through to the
            // IsPrimitive check below and throw.
            switch (v)
            {
                case bool b: w.Write(b); return;
                case byte b: w.Write(b); return;
                case sbyte b: w.Write(b); return;
                case short s: w.Write(s); return;
                case ushort s: w.Write(s); return;
                case int i: w.Write(i); return;
                case float f: w.Write(f); return;
            }
            if (!t.IsValueType)
            {
                // A string is written as a presence flag followed by the length-prefixed string.
                if (t == typeof(string)) { w.Write(v != null); if (v != null) w.Write((string)v); return; }
                // Arrays of rank 2 or more are written as null, which is a count of -1, so the
                // reader gets null.
                if (t.IsArray && t.GetArrayRank() > 1) v = null;
                if (t.IsArray || typeof(IList).IsAssignableFrom(t))
                {
                    var list = (IList)v;
                    w.Write(list?.Count ?? -1);
                    var element = ElementType(t);
                    if (list != null) foreach (var item in list) Write(w, element, item);
                    return;
                }
                // Other reference types get a presence flag; structs get none and are always
                // written in full.
                w.Write(v != null);
                if (v == null) return;
            }
            if (t.IsPrimitive) throw new NotSupportedException(t.Name);
            foreach (var m in MembersOf(t))
                Write(w, TypeOf(m), m is FieldInfo f ? f.GetValue(v) : ((PropertyInfo)m).GetValue(v));
        }

        private static object Read(BinaryReader r, Type t)
        {
            if (t.IsEnum) return Enum.ToObject(t, Read(r, Enum.GetUnderlyingType(t)));
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(byte)) return r.ReadByte();
            if (t == typeof(sbyte)) return r.ReadSByte();
            if (t == typeof(short)) return r.ReadInt16();
            if (t == typeof(ushort)) return r.ReadUInt16();
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(float)) return r.ReadSingle();
            if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            // A list type other than an array needs a parameterless constructor, because Activator
            // creates it.
            if (t.IsArray || typeof(IList).IsAssignableFrom(t))
            {
                int count = r.ReadInt32();
                if (count < 0) return null;
                var element = ElementType(t);
                var list = t.IsArray ? Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < count; i++)
                {
                    var item = Read(r, element);
                    if (t.IsArray) list[i] = item; else list.Add(item);
                }
                return list;
            }
            // Only reference types read a presence flag, which mirrors the writer.
            if (!t.IsValueType && !r.ReadBoolean()) return null;
            // Unconstructed, so messages need no parameterless constructor; every member is read below.
            object v = RuntimeHelpers.GetUninitializedObject(t);
            foreach (var m in MembersOf(t))
            {
                var value = Read(r, TypeOf(m));
                if (m is FieldInfo f) f.SetValue(v, value); else ((PropertyInfo)m).SetValue(v, value);
            }
            return v;
        }

        private static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        private static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        private static MemberInfo[] MembersOf(Type t)
        {
            lock (Members)
            {
                if (Members.TryGetValue(t, out var members)) return members;
                // Readonly fields, read-only properties and indexers are skipped on both sides
                // alike, so they never reach the stream.
                var fields = t.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly);
                var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanWrite && p.CanRead && p.GetIndexParameters().Length == 0);
                // A metadata token carries its table in the top byte (0x04 for fields, 0x17 for
                // properties), so all fields come first and then all properties, each in metadata
                // order.
                return Members[t] = fields.Cast<MemberInfo>().Concat(properties).OrderBy(m => m.MetadataToken).ToArray();
            }
        }
    }
}
