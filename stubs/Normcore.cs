// A small working replacement for Normcore and its room server, written from the callers in src/:
// the model attributes, the local change cache, the property stream (protobuf's wire format, by
// Google.Protobuf) and a Room that carries model changes between clients in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Google.Protobuf;
using Normal.Realtime.Serialization;
using UnityEngine;

namespace Normal.Realtime {
    [AttributeUsage(AttributeTargets.Class)]
    public class RealtimeModelAttribute : Attribute {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RealtimePropertyAttribute : Attribute {
        /// <summary>
        /// This stub drops all three arguments; in Normcore they drive the generated model code, so
        /// here each model's own Write and Read must carry the property IDs.
        /// </summary>
        public RealtimePropertyAttribute(uint propertyID, bool reliable, bool createDidChangeEvent) {
        }
    }

    /// <summary>
    /// Normcore's RealtimeComponent&lt;TModel&gt; carries the model itself; this stub's is empty
    /// and not generic, so each component declares its own non-public model property, which
    /// Room.Join finds and sets by reflection.
    /// </summary>
    public class RealtimeComponent : MonoBehaviour {
    }

    public class RealtimeView : MonoBehaviour {
        public bool isOwnedLocally;
    }

    public class LocalChangeCache<T> where T : struct {
        // Changes written to the server and not yet acknowledged, oldest first.
        private readonly List<KeyValuePair<uint, T>> _inflight = new List<KeyValuePair<uint, T>>();

        public T localCache { get; private set; }

        public void UpdateLocalCache(Func<T, T> update) {
            localCache = update(localCache);
        }

        public TValue LookForValueInCache<TValue>(TValue fallback, Func<T, bool> isSet, Func<T, TValue> get) {
            if (isSet(localCache))
                return get(localCache);
            for (int i = _inflight.Count - 1; i >= 0; i--)
                if (isSet(_inflight[i].Value))
                    return get(_inflight[i].Value);
            return fallback;
        }

        public bool ValueExistsInCache(Func<T, bool> isSet, bool localCacheOnly) {
            return isSet(localCache) || (!localCacheOnly && _inflight.Any(update => isSet(update.Value)));
        }

        public void PushLocalCacheToInflight(uint updateID) {
            _inflight.Add(new KeyValuePair<uint, T>(updateID, localCache));
            localCache = default(T);
        }

        public void RemoveUpdateFromInflight(uint updateID) {
            _inflight.RemoveAll(update => update.Key == updateID);
        }

        public void Clear() {
            localCache = default(T);
            _inflight.Clear();
        }
    }

    // The client's connection and the room server in one: each joined view's models send their
    // pending changes on Tick to the room's copy and to the same view on the other clients.
    public class Room {
        private class Binding {
            public RealtimeView view;
            public string key;
            public IModel model;
        }

        private readonly Dictionary<string, IModel> _state = new Dictionary<string, IModel>();
        private readonly List<Binding> _bindings = new List<Binding>();
        private uint _lastUpdateID;

        public void Join(RealtimeView view) {
            foreach (RealtimeComponent component in view.gameObject.GetComponents<RealtimeComponent>()) {
                PropertyInfo property = component.GetType().GetProperty("model", BindingFlags.Instance | BindingFlags.NonPublic);
                string key = view.gameObject.name + "/" + component.GetType().Name;
                if (!_state.TryGetValue(key, out IModel copy))
                    _state[key] = copy = (IModel)Activator.CreateInstance(property.PropertyType);
                IModel model = (IModel)Activator.CreateInstance(property.PropertyType);
                StreamContext full = new StreamContext { fullModel = true };
                model.Read(new ReadStream(Write(copy, full)), full);
                property.SetValue(component, model);
                _bindings.Add(new Binding { view = view, key = key, model = model });
            }
        }

        public void Tick() {
            foreach (Binding sender in _bindings) {
                StreamContext delta = new StreamContext { reliableChannel = true, deltaUpdatesOnly = true, updateID = ++_lastUpdateID };
                byte[] update = Write(sender.model, delta);
                if (update.Length == 0)
                    continue;
                _state[sender.key].Read(new ReadStream(update), delta);
                foreach (Binding other in _bindings)
                    if (other.key == sender.key && other.view != sender.view)
                        other.model.Read(new ReadStream(update), delta);
                // Echoed back to the sender as the acknowledgement of its update.
                sender.model.Read(new ReadStream(update), delta);
            }
        }

        private static byte[] Write(IModel model, StreamContext context) {
            byte[] buffer = new byte[model.WriteLength(context)];
            if (buffer.Length > 0)
                model.Write(new WriteStream(buffer), context);
            return buffer;
        }
    }
}

namespace Normal.Realtime.Serialization {
    public interface IModel {
        int WriteLength(StreamContext context);
        void Write(WriteStream stream, StreamContext context);
        void Read(ReadStream stream, StreamContext context);
    }

    public class StreamContext {
        public bool fullModel;
        public bool reliableChannel;
        public bool deltaUpdatesOnly;
        public uint updateID;
    }

    public class WriteStream {
        private readonly CodedOutputStream _output;

        public WriteStream(byte[] buffer) {
            _output = new CodedOutputStream(buffer);
        }

        public static int WriteStringLength(uint propertyID, string value) {
            return CodedOutputStream.ComputeTagSize((int)propertyID) + CodedOutputStream.ComputeStringSize(value ?? "");
        }

        public static int WriteVarint32Length(uint propertyID, uint value) {
            return CodedOutputStream.ComputeTagSize((int)propertyID) + CodedOutputStream.ComputeUInt32Size(value);
        }

        public void WriteString(uint propertyID, string value) {
            _output.WriteTag((int)propertyID, WireFormat.WireType.LengthDelimited);
            _output.WriteString(value ?? "");
        }

        public void WriteVarint32(uint propertyID, uint value) {
            _output.WriteTag((int)propertyID, WireFormat.WireType.Varint);
            _output.WriteUInt32(value);
        }
    }

    public class ReadStream {
        private readonly CodedInputStream _input;

        public ReadStream(byte[] buffer) {
            _input = new CodedInputStream(buffer);
        }

        public bool ReadNextPropertyID(out uint propertyID) {
            propertyID = (uint)WireFormat.GetTagFieldNumber(_input.ReadTag());
            return propertyID != 0;
        }

        public string ReadString() {
            return _input.ReadString();
        }

        public uint ReadVarint32() {
            return _input.ReadUInt32();
        }

        public void SkipProperty() {
            _input.SkipLastField();
        }
    }
}
