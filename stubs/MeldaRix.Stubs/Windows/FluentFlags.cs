// Stand-in for the FluentFlags feature-flag library (Obrotro.ContentCollaboration.Libraries.FluentFlags), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    /// <summary>
    /// The user a flag is evaluated for; providers may read it to target a flag.
    /// </summary>
    public class UserContext
    {
    }

    /// <summary>
    /// Source of feature values. Flags ask it by feature name and pass their own default.
    /// </summary>
    public abstract class FeatureConfigurationProvider
    {
        protected FeatureConfigurationProvider()
        {
        }

        public abstract bool IsEnabled(string featureName, UserContext context, bool defaultValue = false);

        public abstract string GetVariant(string featureName, UserContext context, string defaultValue = null);

        public abstract int GetInt(string featureName, int defaultValue, UserContext context);

        public abstract float GetFloat(string featureName, float defaultValue, UserContext context);

        /// <summary>
        /// Records a metric; the base provider writes it to the trace listeners.
        /// </summary>
        public virtual void EmitMetric<T>(string metricName, UserContext context, T metricInfo)
            where T : IMetricType
        {
            Trace.WriteLine($"[FluentFlags] metric {metricName}: {metricInfo}");
        }
    }

    /// <summary>
    /// Names the container key a constructor parameter is resolved with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class WithKeyAttribute : Attribute
    {
        public WithKeyAttribute(string key)
        {
            this.Key = key;
        }

        public string Key { get; }
    }

    /// <summary>
    /// Read access to flags by key.
    /// </summary>
    public interface IReadOnlyFlagRegistry<TKey>
    {
        TFlag Get<TFlag>(TKey key)
            where TFlag : class;
    }

    /// <summary>
    /// Holds every flag of the application under a string key.
    /// </summary>
    public class FlagRegistry : IReadOnlyFlagRegistry<string>
    {
        private readonly Dictionary<string, object> flags = new Dictionary<string, object>();
        private readonly object sync = new object();

        public bool TryAdd<TFlag>(string key, TFlag flag)
            where TFlag : class
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            lock (this.sync)
            {
                if (this.flags.ContainsKey(key))
                {
                    return false;
                }

                this.flags.Add(key, flag ?? throw new ArgumentNullException(nameof(flag)));
                return true;
            }
        }

        public TFlag Get<TFlag>(string key)
            where TFlag : class
        {
            object flag;
            lock (this.sync)
            {
                if (!this.flags.TryGetValue(key, out flag))
                {
                    throw new KeyNotFoundException($"No flag is registered under '{key}'.");
                }
            }

            return flag as TFlag
                ?? throw new InvalidCastException($"Flag '{key}' is a {flag.GetType().Name}, not a {typeof(TFlag).Name}.");
        }
    }

    /// <summary>
    /// A switch whose branches are actions: Execute runs the branch the provider selects.
    /// </summary>
    public class FeatureFlag
    {
        private readonly FeatureConfigurationProvider provider;
        private readonly bool defaultState;
        private readonly Action off;
        private readonly Action on;

        private FeatureFlag(string featureName, FeatureConfigurationProvider provider, bool defaultState, Action off, Action on)
        {
            this.FeatureName = featureName;
            this.provider = provider;
            this.defaultState = defaultState;
            this.off = off;
            this.on = on;
        }

        public string FeatureName { get; }

        public static SwitchBuilder Switch(string featureName)
        {
            return new SwitchBuilder(featureName);
        }

        public void Execute()
        {
            if (FlagEvaluation.IsOn(this.provider, this.FeatureName, this.defaultState))
            {
                this.on?.Invoke();
            }
            else
            {
                this.off?.Invoke();
            }
        }

        public sealed class SwitchBuilder
        {
            private readonly string featureName;
            private FeatureConfigurationProvider provider;
            private bool defaultState;
            private Action off;

            internal SwitchBuilder(string featureName)
            {
                this.featureName = featureName;
            }

            public SwitchBuilder WithProvider(FeatureConfigurationProvider provider)
            {
                this.provider = provider;
                return this;
            }

            public SwitchBuilder WithDefaultState(bool defaultState)
            {
                this.defaultState = defaultState;
                return this;
            }

            public SwitchBuilder Off(Action off)
            {
                this.off = off;
                return this;
            }

            public FeatureFlag On(Action on)
            {
                return new FeatureFlag(this.featureName, this.provider, this.defaultState, this.off, on);
            }
        }
    }

    /// <summary>
    /// A flag that yields a value: a switch between two functions, or a number from the provider.
    /// </summary>
    public class FeatureFlag<T>
    {
        private readonly Func<T> evaluate;

        private FeatureFlag(string featureName, Func<T> evaluate)
        {
            this.FeatureName = featureName;
            this.evaluate = evaluate;
        }

        public string FeatureName { get; }

        public static SwitchBuilder Switch(string featureName)
        {
            return new SwitchBuilder(featureName);
        }

        public static NumericBuilder Numeric(string featureName)
        {
            return new NumericBuilder(featureName);
        }

        public T Execute()
        {
            return this.evaluate();
        }

        public sealed class SwitchBuilder
        {
            private readonly string featureName;
            private FeatureConfigurationProvider provider;
            private bool defaultState;
            private Func<T> off;

            internal SwitchBuilder(string featureName)
            {
                this.featureName = featureName;
            }

            public SwitchBuilder WithProvider(FeatureConfigurationProvider provider)
            {
                this.provider = provider;
                return this;
            }

            public SwitchBuilder WithDefaultState(bool defaultState)
            {
                this.defaultState = defaultState;
                return this;
            }

            public SwitchBuilder Off(Func<T> off)
            {
                this.off = off;
                return this;
            }

            public FeatureFlag<T> On(Func<T> on)
            {
                var name = this.featureName;
                var p = this.provider;
                var state = this.defaultState;
                var offBranch = this.off;
                return new FeatureFlag<T>(name, () => FlagEvaluation.IsOn(p, name, state)
                    ? (on != null ? on() : default)
                    : (offBranch != null ? offBranch() : default));
            }
        }

        public sealed class NumericBuilder
        {
            private readonly string featureName;
            private FeatureConfigurationProvider provider;

            internal NumericBuilder(string featureName)
            {
                this.featureName = featureName;
            }

            public NumericBuilder WithProvider(FeatureConfigurationProvider provider)
            {
                this.provider = provider;
                return this;
            }

            public FeatureFlag<T> WithDefaultState(int defaultState)
            {
                var name = this.featureName;
                var p = this.provider;
                return new FeatureFlag<T>(name, () =>
                {
                    var value = p != null ? p.GetInt(name, defaultState, null) : defaultState;
                    return (T)Convert.ChangeType(value, typeof(T));
                });
            }
        }
    }

    /// <summary>
    /// A switch whose branches take a request and produce a result.
    /// </summary>
    public class FeatureFlag<TRequest, TResult>
    {
        private readonly FeatureConfigurationProvider provider;
        private readonly bool defaultState;
        private readonly Func<TRequest, TResult> off;
        private readonly Func<TRequest, TResult> on;

        private FeatureFlag(string featureName, FeatureConfigurationProvider provider, bool defaultState, Func<TRequest, TResult> off, Func<TRequest, TResult> on)
        {
            this.FeatureName = featureName;
            this.provider = provider;
            this.defaultState = defaultState;
            this.off = off;
            this.on = on;
        }

        public string FeatureName { get; }

        public static SwitchBuilder Switch(string featureName)
        {
            return new SwitchBuilder(featureName);
        }

        public TResult Execute(TRequest request)
        {
            var branch = FlagEvaluation.IsOn(this.provider, this.FeatureName, this.defaultState) ? this.on : this.off;
            return branch != null ? branch(request) : default;
        }

        public sealed class SwitchBuilder
        {
            private readonly string featureName;
            private FeatureConfigurationProvider provider;
            private bool defaultState;
            private Func<TRequest, TResult> off;
            private Func<TRequest, Task<TResult>> offAsync;

            internal SwitchBuilder(string featureName)
            {
                this.featureName = featureName;
            }

            public SwitchBuilder WithProvider(FeatureConfigurationProvider provider)
            {
                this.provider = provider;
                return this;
            }

            public SwitchBuilder WithDefaultState(bool defaultState)
            {
                this.defaultState = defaultState;
                return this;
            }

            public SwitchBuilder Off(Func<TRequest, TResult> off)
            {
                this.off = off;
                return this;
            }

            public FeatureFlag<TRequest, TResult> On(Func<TRequest, TResult> on)
            {
                return new FeatureFlag<TRequest, TResult>(this.featureName, this.provider, this.defaultState, this.off, on);
            }

            public SwitchBuilder OffAsync(Func<TRequest, Task<TResult>> off)
            {
                this.offAsync = off;
                return this;
            }

            public AsyncFeatureFlag<TRequest, TResult> OnAsync(Func<TRequest, Task<TResult>> on)
            {
                return new AsyncFeatureFlag<TRequest, TResult>(this.featureName, this.provider, this.defaultState, this.offAsync, on);
            }
        }
    }

    /// <summary>
    /// A switch whose branches take a request and complete asynchronously.
    /// </summary>
    public class AsyncFeatureFlag<TRequest, TResult>
    {
        private readonly FeatureConfigurationProvider provider;
        private readonly bool defaultState;
        private readonly Func<TRequest, Task<TResult>> off;
        private readonly Func<TRequest, Task<TResult>> on;

        internal AsyncFeatureFlag(string featureName, FeatureConfigurationProvider provider, bool defaultState, Func<TRequest, Task<TResult>> off, Func<TRequest, Task<TResult>> on)
        {
            this.FeatureName = featureName;
            this.provider = provider;
            this.defaultState = defaultState;
            this.off = off;
            this.on = on;
        }

        public string FeatureName { get; }

        public Task<TResult> ExecuteAsync(TRequest request)
        {
            var branch = FlagEvaluation.IsOn(this.provider, this.FeatureName, this.defaultState) ? this.on : this.off;
            return branch != null ? branch(request) : Task.FromResult(default(TResult));
        }
    }

    internal static class FlagEvaluation
    {
        /// <summary>
        /// A flag without a provider keeps its default state.
        /// </summary>
        public static bool IsOn(FeatureConfigurationProvider provider, string featureName, bool defaultState)
        {
            return provider != null ? provider.IsEnabled(featureName, null, defaultState) : defaultState;
        }
    }
}
