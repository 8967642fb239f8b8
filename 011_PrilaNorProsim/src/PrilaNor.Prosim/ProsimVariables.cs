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
            Func<T> getValue,
            Action<T> setValue,
            object lockObject,
            Action<VariableType, T, T> enqueueChange,
            Func<DataRef, T> converter = null,
            Action<T, T> onAfterSet = null,
            bool log = false,
            int interval = 1000)
        {
            var fv = new FlightVariable
            {
                VariableType = type,
                Interval = interval
            };

            // Default converter (fallback = ChangeType)
            if (converter == null)
            {
                converter = r => (T)Convert.ChangeType(r.value, typeof(T));
            }

            // Handler for DataRef change
            fv.OnDataChange = r =>
            {
                try
                {
                    if (r.DataRefState != DataRefStateEnum.OK)
                        return;

                    T convertedValue = converter(r);

                    lock (lockObject)
                    {
                        T oldValue = getValue();
                        if (!EqualityComparer<T>.Default.Equals(convertedValue, oldValue))
                        {
                                setValue(convertedValue);
                                onAfterSet?.Invoke(convertedValue, oldValue);
                                enqueueChange?.Invoke(type, convertedValue, oldValue);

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

        public static FlightVariable Create<T>(
            VariableType type,
            TrackedValue<T> trackedValue,
            object lockObject,
            Action<VariableType, T, T> enqueueChange,
            Func<DataRef, T> converter = null,
            Action<T, T> onAfterSet = null,
            bool log = true,
            int interval = 1000)
        {
            return Create(
                type,
                () => trackedValue.Current,
                v => trackedValue.Update(v),
                lockObject,
                enqueueChange,
                converter,
                onAfterSet,
                log,
                interval
            );
        }
    }
}
