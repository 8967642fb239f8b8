/*
 * Builds FlightVariable records that pair a variable type and interval with a handler for DataRef
 * updates. The handler drops updates whose state is not OK, converts the value, and compares it
 * with the current value while holding the caller's lock. Only a real change runs the setter, then
 * onDataChange, then the notifier, and each callback gets the new and old values. Any exception in
 * that sequence is logged and not rethrown. The TrackedValue overload routes the getter and setter
 * through a TrackedValue.
 */
using ProSimSDK;
using PrilaNor.Enums;
using PrilaNor.Helper;
using System;
using System.Collections.Generic;

namespace PrilaNor.Prosim
{
    public class FlightVariable
    {
        public VariableType VariableType { get; set; }
        public Action<DataRef> OnDataChange { get; set; }
        public int Interval { get; set; }

        public static FlightVariable Create<T>(
            VariableType type,
            Func<T> getter,
            Action<T> setter,
            object padlock,
            Action<VariableType, T, T> notifier,
            Func<DataRef, T> transformer = null,
            Action<T, T> onDataChange = null,
            bool log = false,
            int interval = 1000)
        {
            var fv = new FlightVariable
            {
                VariableType = type,
                Interval = interval
            };

            // Default converter (fallback = ChangeType)
            if (transformer == null)
            {
                // Without a transformer the raw value goes through Convert.ChangeType; for
                // example, an int 1 becomes true when T is bool. A value that cannot be converted
                // throws, and the catch below logs it.
                transformer = r => (T)Convert.ChangeType(r.value, typeof(T));
            }

            // Handler for DataRef change
            fv.OnDataChange = r =>
            {
                try
                {
                    if (r.DataRefState != DataRefStateEnum.OK)
                        return;

                    T convertedValue = transformer(r);

                    // Holding padlock across the read, compare and write stops two updates that
                    // share the lock from both seeing the same old value.
                    lock (padlock)
                    {
                        T oldValue = getter();
                        // Equal values are ignored, so repeated identical updates trigger no
                        // callbacks.
                        if (!EqualityComparer<T>.Default.Equals(convertedValue, oldValue))
                        {
                                setter(convertedValue);
                                onDataChange?.Invoke(convertedValue, oldValue);
                                notifier?.Invoke(type, convertedValue, oldValue);

                                if (log)
                                    Logger.LogDebug($"{type} updated: {convertedValue}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error processing DataRef change for {type}: {ex.Message}", ex);
                }
            };

            return fv;
        }

        /// <summary>
        /// Behaves like the getter/setter overload, except that log defaults to true here.
        /// </summary>
        public static FlightVariable Create<T>(
            VariableType type,
            TrackedValue<T> trackedValue,
            object padlock,
            Action<VariableType, T, T> notifier,
            Func<DataRef, T> transformer = null,
            Action<T, T> onDataChange = null,
            bool log = true,
            int interval = 1000)
        {
            return Create(
                type,
                () => trackedValue.Current,
                v => trackedValue.Update(v),
                padlock,
                notifier,
                transformer,
                onDataChange,
                log,
                interval
            );
        }
    }
}
