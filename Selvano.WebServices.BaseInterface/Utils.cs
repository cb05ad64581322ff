/*
 * Gathers logging, exception wrapping, native-memory and binary-string helpers, e-mail sending and
 * dictionary extensions used across the services. Log keeps one shared static writer delegate, and
 * ExceptionHandlers reports through it, falling back to Trace when the writer itself throws.
 * WriteStringToWriter and ReadStringFromReader are a matched pair for length-prefixed UTF-16
 * strings. ToSELVANOString and ToStringDictionary are a matched pair for a backslash-escaped
 * "key=value;" text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Selvano.WebServices.BaseInterface;

namespace Selvano.Utils
{
    /// <summary>
    /// Result codes of the native core, also used as log levels. The numbers are shared with the core.
    /// </summary>
    public enum ErrorCode
    {
        NoError = 0,
        /// <summary>
        /// OK, All_Right and None share the value 0, so when a zero code is formatted as text, .NET
        /// does not define which of the four names appears.
        /// </summary>
        OK = NoError,
        All_Right = NoError,
        None = NoError,
        Fail = 1,
        Error = 2,
        ObjectNotFound = 3,
        LicenseCheckFailed = 4,
        InvalidInterfaceImplementation = 5,
        ApplicationException = 6,
        Unspecified = 7,
        Information = 8,
        FatalError = 9,
        PowerPointExport = 10,
        WasFixBroken = 11,
        CorruptedCoreException = 99
    }

    /// <summary>
    /// Writes log entries through the registered writer (the native core's log), or to Trace when none is
    /// registered. An exception of the writer is passed on to the caller.
    /// </summary>
    public static class Log
    {
        public delegate void LogWriterProcedure(string module, string message, ErrorCode errorCode);

        private static LogWriterProcedure writer;

        public static void RegisterLogWriter(LogWriterProcedure logWriter)
        {
            writer = logWriter;
        }

        public static void UnregisterLogWriter()
        {
            writer = null;
        }

        public static void WriteLogEntry(string module, string message, ErrorCode errorCode = ErrorCode.Information)
        {
            // The field is copied once, so an UnregisterLogWriter call from another thread between
            // the null check and the call cannot lead to invoking null.
            LogWriterProcedure current = writer;
            if (current != null)
                current(module, message, errorCode);
            else
                Trace.WriteLine(string.Format("{0}\t{1}\t{2}", errorCode, module, message));
        }

        public static void WriteLogEntryForException(string module, string context, Exception exception, ErrorCode errorCode)
        {
            // The exception's ToString carries its type, message and stack trace, so the whole
            // trace lands in the single entry.
            WriteLogEntry(module, context + ": " + exception, errorCode);
        }
    }

    public static class ExceptionHandlers
    {
        /// <summary>
        /// Runs the function; any exception leaves as FaultException&lt;SelvanoException&gt;. The first catcher that
        /// meets any other exception logs it, a closure call (inside another catcher) or not; a
        /// FaultException&lt;SelvanoException&gt; passes on unlogged, so each failure is logged once.
        /// </summary>
        public static T ExceptionCatcher<T>(string name, Func<T> func, bool closure = false)
        {
            try
            {
                return func();
            }
            catch (FaultException<SelvanoException>)
            {
                // A bare rethrow keeps the original stack, and skipping TryLog here means a
                // failure already wrapped by an inner catcher is not logged twice.
                throw;
            }
            catch (Exception e)
            {
                TryLog(name, e);
                // Any other exception is logged once here, then wrapped with its message as the
                // summary and its full text as the detail.
                throw SelvanoException.Make(ExceptionSeverity.Error, ExceptionModule.System, e.Message, e.ToString(), e);
            }
        }

        public static void ExceptionCatcher(string name, Action action, bool closure = false)
        {
            // The action is adapted to a function returning null, so both overloads share one
            // catch path.
            ExceptionCatcher<object>(name, delegate { action(); return null; }, closure);
        }

        public static void QueueWorkItemWithExceptionCatching(string name, Action action)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // An exception left uncaught on a thread-pool thread ends the process, so it
                    // is logged and swallowed here instead of being rethrown.
                    action();
                }
                catch (Exception e)
                {
                    TryLog(name, e);
                }
            });
        }

        private static void TryLog(string name, Exception e)
        {
            try
            {
                Log.WriteLogEntryForException("ExceptionHandlers", name, e, ErrorCode.Error);
            }
            catch (Exception)
            {
                // If the registered writer throws, the entry goes to Trace, so a logging failure
                // never replaces the exception being reported.
                Trace.WriteLine(name + ": " + e);
            }
        }
    }

    public static class Functions
    {
        public static int[] IntPtrToArray(IntPtr ptr, int count)
        {
            // A negative count yields an empty array, and a zero pointer yields zeros: count 3
            // with IntPtr.Zero gives {0, 0, 0}.
            int[] result = new int[Math.Max(count, 0)];
            if (ptr != IntPtr.Zero && count > 0)
                Marshal.Copy(ptr, result, 0, count);
            return result;
        }

        /// <summary>
        /// An int32 count of UTF-16 units, then the UTF-16LE bytes; -1 stands for null.
        /// </summary>
        public static void WriteStringToWriter(BinaryWriter bw, string value)
        {
            if (value == null)
            {
                bw.Write(-1);
                return;
            }
            // The prefix counts UTF-16 units, not bytes: "ab" writes 2 and then 4 bytes, which
            // matches the count * 2 read in ReadStringFromReader.
            bw.Write(value.Length);
            bw.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// Sends the mail through the given SMTP server. Address lists are comma-separated; false when sending fails.
        /// </summary>
        public static bool SendEmail(string smtpServer, int smtpPort, string username, string password, string from, string replyTo,
                                     string to, string toCc, string toBcc, string subject, string body, bool isBodyHtml, StringDictionary extraHeaders)
        {
            try
            {
                // Both the message and the SMTP client are disposed even when Send throws.
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient(smtpServer, smtpPort))
                {
                    message.From = new MailAddress(from);
                    if (!string.IsNullOrEmpty(replyTo))
                        message.ReplyToList.Add(replyTo);
                    if (!string.IsNullOrEmpty(to))
                        message.To.Add(to);
                    if (!string.IsNullOrEmpty(toCc))
                        message.CC.Add(toCc);
                    if (!string.IsNullOrEmpty(toBcc))
                        message.Bcc.Add(toBcc);
                    message.Subject = subject;
                    message.Body = body;
                    message.IsBodyHtml = isBodyHtml;
                    if (extraHeaders != null)
                        foreach (string key in extraHeaders.Keys)
                            message.Headers.Add(key, extraHeaders[key]);
                    // With no user name, no credentials are set on the client.
                    if (!string.IsNullOrEmpty(username))
                        client.Credentials = new NetworkCredential(username, password);
                    client.Send(message);
                }
                return true;
            }
            catch (Exception e)
            {
                // Every failure, including a malformed From address, is logged with Fail and
                // reported as false rather than thrown.
                Log.WriteLogEntryForException("Functions.SendEmail", "Sending e-mail failed", e, ErrorCode.Fail);
                return false;
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// An int32 count of UTF-16 units, then the UTF-16LE bytes; a negative count is null.
        /// </summary>
        public static string ReadStringFromReader(this BinaryReader br)
        {
            int count = br.ReadInt32();
            // A negative count returns null, which is how the -1 written for a null string reads
            // back.
            return count < 0 ? null : Encoding.Unicode.GetString(br.ReadBytes(count * 2));
        }

        public static byte[] ReadByteArrayFromReader(this BinaryReader br)
        {
            // Unlike the string reader, this count is in bytes, not UTF-16 units.
            int count = br.ReadInt32();
            return count < 0 ? null : br.ReadBytes(count);
        }

        public static void CollectionAdd<TKey, TValue>(this IDictionary<TKey, ICollection<TValue>> dictionary, TKey key, TValue value)
        {
            ICollection<TValue> collection;
            if (!dictionary.TryGetValue(key, out collection))
                dictionary[key] = collection = new List<TValue>();
            collection.Add(value);
        }

        /// <summary>
        /// Removes the value from the key's collection; an unknown key does nothing. An emptied key is dropped.
        /// </summary>
        public static void CollectionRemove<TKey, TValue>(this IDictionary<TKey, ICollection<TValue>> dictionary, TKey key, TValue value)
        {
            ICollection<TValue> collection;
            // The key is dropped only when a value was really removed and the collection is left
            // empty; a value that was not present changes nothing.
            if (dictionary.TryGetValue(key, out collection) && collection.Remove(value) && collection.Count == 0)
                dictionary.Remove(key);
        }

        public static string[][] ToJaggedArray(this IDictionary<string, string> dictionary)
        {
            // Each pair becomes a two-element array of key and value; a null dictionary gives an
            // empty outer array.
            return dictionary == null ? new string[0][] : dictionary.Select(pair => new[] { pair.Key, pair.Value }).ToArray();
        }

        /// <summary>
        /// Reads the "key=value;" text of ToSELVANOString; '\' escapes '\', '=' and ';'. Null or "" gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> ToStringDictionary(this string text)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text))
                return result;
            var part = new StringBuilder();
            string key = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash as the last character has nothing to escape, so it falls through and
                // is kept literally: "a=b\" reads as a → "b\".
                if (c == '\\' && i + 1 < text.Length)
                    part.Append(text[++i]);
                else if (c == '=' && key == null)
                {
                    key = part.ToString();
                    part.Clear();
                }
                else if (c == ';')
                {
                    // A segment with no '=' is dropped ("x;" adds nothing), and a repeated key
                    // keeps its last value.
                    if (key != null)
                        result[key] = part.ToString();
                    key = null;
                    part.Clear();
                }
                else
                    part.Append(c);
            }
            // A final pair without a closing ';' is still kept: "a=1" gives a → "1".
            if (key != null)
                result[key] = part.ToString();
            return result;
        }

        public static string ToSELVANOString(this IDictionary<string, string> dictionary)
        {
            if (dictionary == null)
                return "";
            var text = new StringBuilder();
            foreach (var pair in dictionary)
                text.Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value)).Append(';');
            return text.ToString();
        }

        private static string Escape(string value)
        {
            // The backslash is doubled first so that the escapes added after it are not doubled
            // again; a null value becomes "" and reads back as "".
            return (value ?? "").Replace("\\", "\\\\").Replace("=", "\\=").Replace(";", "\\;");
        }
    }
}
