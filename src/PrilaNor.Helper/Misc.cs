using System;
using System.ComponentModel;

namespace PrilaNor.Helper
{
    /// <summary>A value that is kept up to date.</summary>
    public class TrackedValue<T>
    {
        /// <summary>
        /// Holds default(T) until the first Update.
        /// </summary>
        public T Current { get; private set; }

        public void Update(T value) => Current = value;
    }

    public static class EnumHelper
    {
        /// <summary>The enum value's [Description], or its name.</summary>
        public static string GetDescription(Enum value)
        {
            // GetField returns null for a value that is not a single named member, such as a
            // combined flags value. In that case the text from ToString is used.
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }
    }

    /// <summary>Reports how many of the program's services are ready.</summary>
    public class ReadyCoordinator
    {
        public event EventHandler AllReady;
        public event EventHandler<(int ready, int total)> ProgressChanged;
    }

    /// <summary>A simulator's connection state as its service reports it.</summary>
    public class SimulatorConnectionEvent
    {
        public bool Connected { get; }

        public SimulatorConnectionEvent(bool connected, bool hasEverConnected)
        {
            Connected = connected;
        }

        public override string ToString() => $"Connected={Connected}";
    }
}
