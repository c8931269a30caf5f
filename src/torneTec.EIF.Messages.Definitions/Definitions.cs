/*
 * Declares interfaces for plain and progress messages and one class that writes both to the
 * console; each of the two static fields gets its own instance. A progress user gets a handle with
 * GetProgressHandle, reports through AddMessage with that handle, and ends with
 * ReleaseProgressHandle. Using a handle after it is released throws a KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

namespace torneTec.EIF.Messages.Definitions
{
    public enum MessageType
    {
        Comment,
    }

    public static class Interfaces
    {
        public interface IFMessagesProgress
        {
            int GetProgressHandle(string Name, int Count);

            void AddMessage(int Handle, int Value, string Id, string Format, params object[] Args);

            void ReleaseProgressHandle(int Handle);
        }

        public interface IFMessages
        {
            void AddMessage(MessageType Type, string Source, string Id, string Format, params object[] Args);
        }

        public static readonly IFMessagesProgress IFMessagesProgressDefault = new MessagesConsole();

        public static readonly IFMessages IFMessagesDefault = new MessagesConsole();

        private class MessagesConsole : IFMessagesProgress, IFMessages
        {
            private readonly Dictionary<Int32, Int32> ProgressCount = new Dictionary<Int32, Int32>();
            private Int32 ProgressHandleLast;

            public int GetProgressHandle(string Name, int Count)
            {
                // The count is kept at least 1, so the percentage never divides by zero; handles
                // are numbered upward from 1.
                this.ProgressCount.Add(++this.ProgressHandleLast, Math.Max(1, Count));
                return this.ProgressHandleLast;
            }

            public void AddMessage(int Handle, int Value, string Id, string Format, params object[] Args)
            {
                // The percentage is an integer: Value 3 of Count 8 prints 37.
                Console.WriteLine("[{0,3}%] {1}", Value * 100 / this.ProgressCount[Handle], String.Format(Format, Args));
            }

            public void ReleaseProgressHandle(int Handle)
            {
                this.ProgressCount.Remove(Handle);
            }

            public void AddMessage(MessageType Type, string Source, string Id, string Format, params object[] Args)
            {
                // Id is not part of the printed line.
                Console.WriteLine("{0} {1}: {2}", Type, Source, String.Format(Format, Args));
            }
        }
    }
}
