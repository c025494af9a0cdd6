// Stand-in for the product's API SDK (MeldaRix.Api.Client.Requests), which is not in this repo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Api.Client.Requests
{
    public class ODataParameter
    {
        public ODataParameter(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class ODataParameterCollection : IEnumerable<ODataParameter>
    {
        private readonly List<ODataParameter> parameters = new List<ODataParameter>();

        public int Count => parameters.Count;

        public void Add(ODataParameter parameter) => parameters.Add(parameter);

        public void AddOrUpdate(ODataParameter parameter)
        {
            parameters.RemoveAll(p => p.Key == parameter.Key);
            parameters.Add(parameter);
        }

        public string this[string key] => parameters.FirstOrDefault(p => p.Key == key)?.Value;

        public IEnumerator<ODataParameter> GetEnumerator() => parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IQuery
    {
        IQuery WithBaseUri(Uri uri);

        IQuery AddHeader(string key, string value);

        Task ExecuteAsync(CancellationToken token = default(CancellationToken));

        void Execute();
    }

    public interface IQuery<T> : IQuery
        where T : class
    {
        new IQuery<T> WithBaseUri(Uri uri);

        new IQuery<T> AddHeader(string key, string value);

        IQuery<T> Expand(string expand);

        IQuery<T> Select(string select);

        IQuery<T> OrderBy(string orderBy);

        IQuery<T> Top(int top);

        IQuery<T> Skip(int skip);

        new Task<T> ExecuteAsync(CancellationToken token = default(CancellationToken));

        new T Execute();
    }

    /// <summary>
    /// What every query holds: the client it runs on, its address, ids, options and headers.
    /// </summary>
    public abstract class QueryBase : IQuery
    {
        private Uri baseUri;

        protected QueryBase(IMeldaRixClient client)
        {
            Client = client;
            baseUri = client?.BaseUri;
        }

        protected IMeldaRixClient Client { get; }

        public string Entity { get; set; }

        public string Action { get; set; }

        public string HttpMethod { get; set; } = "GET";

        public ODataParameterCollection Ids { get; } = new ODataParameterCollection();

        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();

        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public List<string> Expands { get; } = new List<string>();

        public List<string> Selects { get; } = new List<string>();

        public string OrderByValue { get; protected set; }

        public int? TopValue { get; protected set; }

        public int? SkipValue { get; protected set; }

        public Uri GetBaseUri() => baseUri;

        public ODataParameterCollection GetIds() => Ids;

        public IQuery WithBaseUri(Uri uri)
        {
            baseUri = uri;
            return this;
        }

        public IQuery AddHeader(string key, string value)
        {
            Headers[key] = value;
            return this;
        }

        public Task ExecuteAsync(CancellationToken token = default(CancellationToken)) => ExecuteUntypedAsync(token);

        public void Execute() => ExecuteUntypedAsync(CancellationToken.None).GetAwaiter().GetResult();

        protected virtual Task ExecuteUntypedAsync(CancellationToken token) => Client.ExecuteAsync(this, token);

        /// <summary>
        /// Runs the query against the client's store.
        /// </summary>
        internal abstract object Evaluate();

        internal object EvaluateUntyped() => Evaluate();

        public override string ToString() => $"{HttpMethod} {baseUri}{Entity}{(Ids.Count > 0 ? "(" + string.Join(",", Ids.Select(i => i.Value)) + ")" : string.Empty)}{(Action != null ? "/" + Action : string.Empty)}";
    }

    /// <summary>
    /// A query whose answer is computed by the client's in-memory store when it runs.
    /// </summary>
    public class Query<T> : QueryBase, IQuery<T>
        where T : class
    {
        private readonly Func<Query<T>, T> resolve;

        public Query(IMeldaRixClient client, Func<Query<T>, T> resolve)
            : base(client)
        {
            this.resolve = resolve;
        }

        public new IQuery<T> WithBaseUri(Uri uri)
        {
            base.WithBaseUri(uri);
            return this;
        }

        public new IQuery<T> AddHeader(string key, string value)
        {
            base.AddHeader(key, value);
            return this;
        }

        public IQuery<T> Expand(string expand)
        {
            if (!string.IsNullOrEmpty(expand))
            {
                Expands.AddRange(expand.Split(',').Select(e => e.Trim()));
            }

            return this;
        }

        public IQuery<T> Select(string select)
        {
            if (!string.IsNullOrEmpty(select))
            {
                Selects.AddRange(select.Split(',').Select(e => e.Trim()));
            }

            return this;
        }

        public IQuery<T> OrderBy(string orderBy)
        {
            OrderByValue = orderBy;
            return this;
        }

        public IQuery<T> Top(int top)
        {
            TopValue = top;
            return this;
        }

        public IQuery<T> Skip(int skip)
        {
            SkipValue = skip;
            return this;
        }

        public new Task<T> ExecuteAsync(CancellationToken token = default(CancellationToken)) => Client.ExecuteAsync(this, token);

        public new T Execute() => ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();

        protected override Task ExecuteUntypedAsync(CancellationToken token) => Client.ExecuteAsync((IQuery<T>)this, token);

        internal override object Evaluate() => resolve(this);
    }
}
