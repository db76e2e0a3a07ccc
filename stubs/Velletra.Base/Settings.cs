// Stand-in for the Velletra.Base library (Velletra.Base.Settings): only the members Velletra.RtcCommon calls.
using System;
using System.Collections.Generic;

namespace Velletra.Base.Settings
{
    public interface IReadonlySetting<T>
    {
        T Value { get; }

        /// <summary>
        /// Raised with the new value, then the old one.
        /// </summary>
        event Action<T, T> ChangedEvent;

        /// <summary>
        /// Calls the action on each later change until the returned handle is disposed.
        /// </summary>
        IDisposable Hook(Action<T> onChange);
    }

    public interface ISetting<T> : IReadonlySetting<T>
    {
        new T Value { get; set; }
    }

    public class Setting<T> : ISetting<T>
    {
        private T value;
        private IDisposable binding;

        public Setting()
        {
        }

        public Setting(T value)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                var old = this.value;
                this.value = value;
                ChangedEvent?.Invoke(value, old);
            }
        }

        public event Action<T, T> ChangedEvent;

        public IDisposable Hook(Action<T> onChange)
        {
            Action<T, T> handler = (n, o) => onChange(n);
            ChangedEvent += handler;
            return new Unhook(() => ChangedEvent -= handler);
        }

        /// <summary>
        /// Takes the source's value now and follows its changes; a later bind replaces this one.
        /// </summary>
        public void BindTo(IReadonlySetting<T> source)
        {
            binding?.Dispose();
            Value = source.Value;
            binding = source.Hook(v => Value = v);
        }

        private class Unhook : IDisposable
        {
            private Action action;

            public Unhook(Action action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                action?.Invoke();
                action = null;
            }
        }
    }

    /// <summary>
    /// A setting whose value is computed from two others and recomputed when either changes.
    /// </summary>
    public class MultiTranslatingSetting<T1, T2, TResult> : Setting<TResult>
    {
        public MultiTranslatingSetting(IReadonlySetting<T1> first, IReadonlySetting<T2> second, Func<T1, T2, TResult> translate)
            : base(translate(first.Value, second.Value))
        {
            first.ChangedEvent += (n, o) => Value = translate(n, second.Value);
            second.ChangedEvent += (n, o) => Value = translate(first.Value, n);
        }
    }

    public static class SettingExtensions
    {
        public static Setting<T> AsSetting<T>(this IReadonlySetting<T> setting)
        {
            return (Setting<T>)setting;
        }

        public static Setting<T> As<T>(this IReadonlySetting<T> setting)
        {
            return setting.AsSetting();
        }

        public static void BindTo<T>(this IReadonlySetting<T> setting, IReadonlySetting<T> source)
        {
            setting.AsSetting().BindTo(source);
        }
    }
}
