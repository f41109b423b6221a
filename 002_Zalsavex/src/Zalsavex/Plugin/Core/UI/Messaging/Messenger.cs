/*
 * A static publish/subscribe hub that is keyed by the exact message type. Register appends a
 * handler for a recipient that is held only weakly. Unregister removes entries that match the
 * recipient, and optionally the delegate. Send invokes every handler of a live recipient and
 * prunes any entry whose recipient has been garbage-collected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// Allows for decoupled messaging between different parts of the application.
    /// Supports registering and unregistering recipients, and sending messages
    /// of specified types.
    /// </summary>
    public class Messenger
    {
        /// <summary>
        /// Lookup uses typeof(TMessage) exactly, so a message sent as a derived type does not reach
        /// handlers registered for its base type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, List<Recipient>> recipients
            = new ConcurrentDictionary<Type, List<Recipient>>();

        private sealed class Recipient
        {
            public WeakReference Reference { get; }

            public object Handler { get; }

            public Recipient(object recipient, object handler)
            {
                // The weak reference lets the recipient be collected. The handler itself is held
                // strongly.
                Reference = new WeakReference(recipient);
                Handler = handler;
            }
        }

        private sealed class MessageHandler<TMessage>
        {
            public Action<TMessage> Action { get; }

            public MessageHandler(Action<TMessage> action)
            {
                Action = action;
            }
        }

        public static void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            var msgType = typeof(TMessage);
            // The first registration for a message type creates that type's list.
            if (!recipients.TryGetValue(msgType, out var messages))
            {
                messages = new List<Recipient>();
                recipients[msgType] = messages;
            }
            // Duplicates are not checked, so registering the same action twice makes Send invoke
            // it twice.
            messages.Add(new Recipient(recipient, new MessageHandler<TMessage>(action)));
        }

        public static void Unregister<TMessage>(object recipient, Action<TMessage> action)
        {
            var msgType = typeof(TMessage);
            if (!recipients.TryGetValue(msgType, out var messages))
            {
                return;
            }
            messages.RemoveAll(r =>
            {
                // The recipient is matched by reference identity and the delegate by delegate
                // equality. Both must match for an entry to be removed.
                if (r.Reference.Target == recipient)
                {
                    if (r.Handler is MessageHandler<TMessage> handler)
                    {
                        return handler.Action == action;
                    }
                }
                return false;
            });
        }

        public static void Unregister<TMessage>(object recipient)
        {
            var msgType = typeof(TMessage);
            if (!recipients.TryGetValue(msgType, out var messages))
            {
                return;
            }

            // Removes every handler of this message type for the recipient. Passing null also
            // drops entries whose recipient has already been collected.
            messages.RemoveAll(r => r.Reference.Target == recipient);
        }


        public static void Send<TMessage>(TMessage message)
            where TMessage : class
        {
            // A null message throws before any handler runs.
            message.ThrowIfNull(nameof(message));
            Type msgType = typeof(TMessage);
            if (!recipients.TryGetValue(msgType, out var messages))
            {
                return;
            }

            // RemoveAll both delivers and prunes. A live entry is invoked in registration order
            // and kept, while an entry with a collected recipient returns true and is dropped.
            messages.RemoveAll(r =>
            {
                if (r.Reference.Target != null)
                {
                    if (r.Handler is MessageHandler<TMessage> handler)
                    {
                        handler.Action?.Invoke(message);
                        return false;
                    }
                }
                return true;
            });
        }
    }
}
