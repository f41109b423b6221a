/*
 * Guard extensions for checking arguments. The ThrowIf methods throw when the value is null,
 * empty, a zero pointer, an empty Guid or an undefined enum, and otherwise return it unchanged so
 * the call can be chained inline. The LogIf methods do not throw. They log a warning that names
 * the calling method, file and line, and return true when the value is missing, so callers can
 * branch on the result.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Logging;

namespace Zalsavex.Plugin.Core
{
    public static class ValidationExtensions
    {
        private static readonly ILogger logger = CoreLoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// memberName becomes the exception's parameter name.
        /// </summary>
        public static T ThrowIfNull<T>(this T obj, string memberName = "") where T : class
        {
            if (obj == null)
            {
                throw new ArgumentNullException(memberName);
            }
            else
            {
                return obj;
            }
        }

        public static string ThrowIfNullOrWhiteSpace(this string str, string memberName = "")
        {
            // Checking for null first ensures a null string raises ArgumentNullException rather
            // than the whitespace error.
            ThrowIfNull(str, memberName);

            if (string.IsNullOrWhiteSpace(str))
            {
                throw new ArgumentException("String is empty or whitespace.", memberName);
            }
            else
            {
                return str;
            }
        }

        public static IEnumerable<T> ThrowIfNullOrEmpty<T>(this IEnumerable<T> collection, string memberName = "")
        {
            ThrowIfNull(collection, memberName);

            // Any() starts enumeration. A lazy sequence runs again when the returned object is
            // enumerated later.
            if (!collection.Any())
            {
                throw new ArgumentException("The collection is empty.", memberName);
            }
            else
            {
                return collection;
            }
        }

        public static IntPtr ThrowIfNullPtr(this IntPtr ptr, string memberName = "")
        {
            if (ptr == IntPtr.Zero)
            {
                throw new ArgumentNullException(memberName);
            }
            else
            {
                return ptr;
            }
        }

        public static Guid ThrowIfEmpty(this Guid guid, string memberName = "")
        {
            if (guid == Guid.Empty)
            {
                // An empty Guid is reported as ArgumentNullException, the same type as a null
                // reference.
                throw new ArgumentNullException(memberName);
            }
            else
            {
                return guid;
            }
        }

        public static ReadOnlySequence<T> ThrowIfEmpty<T>(this ReadOnlySequence<T> sequence, string memberName = "")
        {
            if (sequence.Length == 0)
            {
                // This single-argument constructor treats memberName as the message, not the
                // parameter name.
                throw new ArgumentException(memberName);
            }
            else
            {
                return sequence;
            }
        }

        public static T ThrowIfNotDefined<T>(this Enum value, string memberName = "") where T : Enum
        {
            // Enum.IsDefined throws its own ArgumentException when value is a different enum type
            // from T. The error message here lists every defined value of T.
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentException($"The value {value} of {memberName} parameter is not defined in {String.Join(", ", Enum.GetValues(typeof(T)) as T[])}.");
            }
            return (T)value;
        }

        /// <summary>
        /// The compiler fills the Caller attributes with the call site, so the warning points at
        /// the code that made the check. The method returns true only when obj is null.
        /// </summary>
        public static bool LogIfNull<T>(this T obj, string memberName = "", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (obj == null)
            {
                logger?.LogWarning("Object {MemberName} is null. Trace: Method \"{CallerMemberName}\" in file \"{FileName}\" on line {LineNumber}", memberName, callerMemberName, Path.GetFileName(sourceFilePath), sourceLineNumber);
                return true;
            }
            return false;
        }

        public static bool LogIfNullOrEmpty<T>(this IEnumerable<T> collection, string memberName = "", [CallerMemberName] string callerMemberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            // The caller details are passed on explicitly. Without that, the nested call would
            // record this method as the caller.
            if (collection.LogIfNull(memberName, callerMemberName, sourceFilePath, sourceLineNumber))
            {
                return true;
            }
            // Any() only reads the first element to test for emptiness.
            if (!collection.Any())
            {
                logger?.LogWarning("Collection {MemberName} is empty. Trace: Method \"{CallerMemberName}\" in file \"{FileName}\" on line {LineNumber}", memberName, callerMemberName, Path.GetFileName(sourceFilePath), sourceLineNumber);
                return true;
            }
            return false;
        }
    }
}
