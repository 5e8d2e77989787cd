/*
 * Carries update messages between two processes over a pair of named pipes, one for each
 * direction. Each process serves the pipe it reads from and connects as a client to the other
 * side's pipe. A connection callback reads incoming messages in the background and queues them in
 * the inbox, which the owner drains with PollMessages. Outgoing messages are either queued with
 * PostMessage and flushed by SendMessages, or sent at once with SendMessage. Every send opens a
 * fresh client connection and writes one serialized object, and the server reads exactly one
 * object per connection before disconnecting and waiting again. Nothing is received until Start
 * has been called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WELLELIN.Updater
{
    /// <summary>
    /// The isMainProcess flag picks which pipe name each end serves and which it connects to, so
    /// the two processes must be built with opposite flags for their pipes to meet.
    /// </summary>
    public class AsynProcessInterface
    {
        /// <summary>
        /// Filled only by the connection callback, which runs on a thread-pool thread, and drained
        /// by PollMessages on the owner's thread; the concurrent queue lets messages cross threads
        /// without a lock.
        /// </summary>
        private readonly ConcurrentQueue<UpdateMessage> _messagesInbox = new ConcurrentQueue<UpdateMessage>();
        /// <summary>
        /// Holds PostMessage items in order until SendMessages flushes them.
        /// </summary>
        private readonly ConcurrentQueue<UpdateMessage> _messagesOutbox = new ConcurrentQueue<UpdateMessage>();

        /// <summary>
        /// Server end for incoming messages; Start creates it once, and it is reused for every
        /// connection after that.
        /// </summary>
        private NamedPipeServerStream _updaterPipeRead;
        private NamedPipeClientStream _updaterPipeWrite;

        private readonly bool _isMainProcess;

        public AsynProcessInterface(bool isMainProcess)
        {
            _isMainProcess = isMainProcess;
        }
        
        public NamedPipeClientStream CreateClient()
        {
            // The main process connects to the In pipe and serves Out, while the other process
            // connects to Out and serves In, so each client always reaches the other side's
            // server.
            var name = _isMainProcess ? "WELLELIN.Updater.In" : "WELLELIN.Updater.Out";
            return new NamedPipeClientStream(
                ".",
                name,
                PipeDirection.InOut,
                PipeOptions.None,
                TokenImpersonationLevel.None);
        }

        public void Start()
        {
            // Repeated Start calls do nothing, because the server allows only a single instance of
            // its name.
            if (_updaterPipeRead == null)
            {
                _updaterPipeRead = CreateServer();
                _updaterPipeRead.BeginWaitForConnection(WaitForConnectionCallBack, null);
            }
        }

        public object ReadMessageObject()
        {
            // The binder limits which types the stream may name; a disallowed type makes
            // Deserialize throw SerializationException, which the callback catches and logs.
            var formatter = new BinaryFormatter { Binder = new UpdateMessageBinder() };

            // Reads straight from the server stream, so this must only run while a client is
            // connected, as it does inside the callback.
            return formatter.Deserialize(_updaterPipeRead);
        }

        public void SendMessageObject(object message)
        {
            var formatter = new BinaryFormatter();
            using (_updaterPipeWrite = CreateClient())
            {
                // Throws a TimeoutException when the other process is gone, instead of waiting forever.
                _updaterPipeWrite.Connect(5000);
                // The client is disposed right after this single write, which matches the reader
                // handling one object per connection.
                formatter.Serialize(_updaterPipeWrite, message);
            }
        }

        public Dictionary<UpdateMessageType, List<object>> PollMessages()
        {
            var messageDict = new Dictionary<UpdateMessageType, List<object>>();
            // Each role receives only certain types: the main process gets Ready, Status, Error
            // and Done, and the other process gets Start, Cancel and Kill. Every listed type gets
            // a list, possibly empty, so callers can index any of them without checking.
            var polledMessageTypes = _isMainProcess
                ? new[] { UpdateMessageType.Ready, UpdateMessageType.Status, UpdateMessageType.Error, UpdateMessageType.Done }
                : new[] { UpdateMessageType.Start, UpdateMessageType.Cancel, UpdateMessageType.Kill };
            
            foreach (var messageType in polledMessageTypes)
            {
                messageDict[messageType] = new List<object>();
            }

            // Drains whatever has arrived so far; messages of the same type keep their arrival
            // order within their list.
            while (_messagesInbox.TryDequeue(out var message))
            {
                messageDict[message.Type].Add(message.Message);
            }

            return messageDict;
        }

        public void SendMessages()
        {
            // If a send throws, for example on the 5 second connect timeout, the message already
            // dequeued is lost and the remaining ones stay queued for the next call.
            while (_messagesOutbox.TryDequeue(out var message))
            {
                SendMessageObject(message);
            }
        }

        /// <summary>
        /// Only queues the message; nothing reaches the other process until SendMessages runs.
        /// </summary>
        public void PostMessage<T>(UpdateMessageType messageType, T message)
        {
            _messagesOutbox.Enqueue(new UpdateMessage() { Message = message, Type = messageType });
        }

        /// <summary>
        /// Sends at once on the calling thread, without going through or waiting for the outbox.
        /// </summary>
        public void SendMessage<T>(UpdateMessageType messageType, T message)
        {
            SendMessageObject(new UpdateMessage() { Message = message, Type = messageType });
        }
        
        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            try
            {
                // Completes the pending wait. If the pipe was closed this throws into the outer
                // catch, and listening stops because no new wait is begun.
                _updaterPipeRead.EndWaitForConnection(result);

                UpdateMessage message = null;
                // A message that cannot be read, or is not an UpdateMessage, is logged or dropped,
                // and the pipe still moves on to the next connection.
                try
                {
                    message = ReadMessageObject() as UpdateMessage;
                }
                catch (Exception e)
                {
                    Logging.WriteLine($"ReadMessageObject Exception:\n{e}");
                }

                if (message != null)
                {
                    _messagesInbox.Enqueue(message);
                }

                // Disconnect has to come before the next wait: with only one instance allowed, the
                // pipe can accept a new client only after dropping the current one.
                _updaterPipeRead.Disconnect();
                _updaterPipeRead.BeginWaitForConnection(WaitForConnectionCallBack, null);
            }
            catch (Exception e)
            {
                Logging.WriteLine($"WaitForConnectionCallBack Exception:\n{e}");
            }
        }

        public NamedPipeServerStream CreateServer()
        {
            var pipeSecurity = new PipeSecurity();
            // Built-in users get read and write access, and creator owner and local system get
            // full control.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

            // One instance, message mode and asynchronous I/O, with 4096-byte buffers; for the
            // same flag the name is always the opposite of the one CreateClient connects to.
            return new NamedPipeServerStream(_isMainProcess ? "WELLELIN.Updater.Out" : "WELLELIN.Updater.In", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity)
            {
                ReadMode = PipeTransmissionMode.Message
            };
        }

        /// <summary>
        /// Resolves each type named in the serialized stream and rejects any type outside an
        /// allowed set before the formatter builds it.
        /// </summary>
        internal sealed class UpdateMessageBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for a name it cannot resolve, and that case is
                // rejected the same way as a disallowed type.
                var type = Type.GetType($"{typeName}, {assemblyName}");
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException($"Type {typeName} is not allowed in update messages.");
                }

                return type;
            }

            /// <summary>
            /// Arrays are judged by their element type, and generic types only pass as List or
            /// Nullable with allowed arguments. For example, List&lt;int&gt; passes, int[][] passes
            /// after two array steps, and Dictionary&lt;string,int&gt; fails because its definition
            /// is neither.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }

                if (type.IsGenericType)
                {
                    var definition = type.GetGenericTypeDefinition();
                    return (definition == typeof(List<>) || definition == typeof(Nullable<>))
                        && type.GetGenericArguments().All(IsAllowed);
                }

                // Apart from types in the assembly holding UpdateMessage, only primitives, enums,
                // string and the listed common value types are accepted.
                return type.Assembly == typeof(UpdateMessage).Assembly
                    || type.IsPrimitive
                    || type.IsEnum
                    || type == typeof(string)
                    || type == typeof(decimal)
                    || type == typeof(DateTime)
                    || type == typeof(TimeSpan)
                    || type == typeof(Guid);
            }
        }
    }
}
