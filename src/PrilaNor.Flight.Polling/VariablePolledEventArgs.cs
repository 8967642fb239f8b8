namespace PrilaNor.Flight.Polling
{
    using System;
    using PrilaNor.Enums;
    using PrilaNor.Prosim;
    /// <summary>
    /// Holds the event args for a polled variable whose value changed.
    /// </summary>
    public class VariablePolledEventArgs : EventArgs
    {
        public VariableType VariableType { get; }
        /// <summary>
        /// Untyped and may be null; nothing here checks that it matches VariableType.
        /// </summary>
        public object Value { get; }

        public VariablePolledEventArgs(VariableType variableType, object value)
        {
            VariableType = variableType;
            Value = value;
        }
    }
}
