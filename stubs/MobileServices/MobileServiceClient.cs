// Stand-in for the mobile service client library, which no registry here serves: only the members
// that the app calls. It talks HTTP to the service in stubs/MobileService; calls carry the signed-in
// user's token in the X-ZUMO-AUTH header.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceClient
    {
        private readonly HttpClient http;

        public MobileServiceClient(string applicationUri)
        {
            http = new HttpClient { BaseAddress = new Uri(applicationUri) };
        }

        public MobileServiceUser CurrentUser { get; set; }

        public IMobileServiceTable<T> GetTable<T>()
        {
            return new MobileServiceTable<T>(this, "");
        }

        // The provider's sign-in is not rebuilt: the service answers for the account that the
        // setting MOBILE_SERVICE_ACCOUNT names, and refuses when none is set.
        public async Task<MobileServiceUser> LoginAsync(string provider)
        {
            // A sign-in carries no earlier user's token.
            CurrentUser = null;
            string antwort = await SendAsync(HttpMethod.Post, "login/" + provider,
                Environment.GetEnvironmentVariable("MOBILE_SERVICE_ACCOUNT") ?? "");
            CurrentUser = JsonSerializer.Deserialize<MobileServiceUser>(antwort);
            return CurrentUser;
        }

        internal async Task<string> SendAsync(HttpMethod method, string path, string body)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            if (CurrentUser != null)
            {
                request.Headers.Add("X-ZUMO-AUTH", CurrentUser.MobileServiceAuthenticationToken);
            }
            var response = await http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new MobileServiceInvalidOperationException(text, response);
            }
            return text;
        }
    }

    public class MobileServiceUser
    {
        public MobileServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }
        public string MobileServiceAuthenticationToken { get; set; }
    }

    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        public MobileServiceInvalidOperationException(string message, HttpResponseMessage response)
            : base(message)
        {
            Response = response;
        }

        public HttpResponseMessage Response { get; }
    }

    // Raises the change notifications that a bound grid shows.
    public class MobileServiceCollection<TTable, TCol> : ObservableCollection<TCol>
    {
        public MobileServiceCollection(IEnumerable<TCol> items) : base(items)
        {
        }
    }

    public interface IMobileServiceTable<T>
    {
        IMobileServiceTable<T> Where(Expression<Func<T, bool>> predicate);
        IMobileServiceTable<T> Take(int count);
        Task<List<T>> ToListAsync();
        Task<MobileServiceCollection<T, T>> ToCollectionAsync();
        Task InsertAsync(T item);
        Task UpdateAsync(T item);
        Task DeleteAsync(T item);
    }

    // A table with the query built so far: each condition is one query-string pair that the service
    // applies, "Property=contains:text" or "Property=eq:value".
    internal class MobileServiceTable<T> : IMobileServiceTable<T>
    {
        private readonly MobileServiceClient client;
        private readonly string query;

        public MobileServiceTable(MobileServiceClient client, string query)
        {
            this.client = client;
            this.query = query;
        }

        private string Path => "tables/" + typeof(T).Name;

        public IMobileServiceTable<T> Where(Expression<Func<T, bool>> predicate)
        {
            return new MobileServiceTable<T>(client, query + Bedingung(predicate.Body));
        }

        public IMobileServiceTable<T> Take(int count)
        {
            return new MobileServiceTable<T>(client, query + "&$top=" + count);
        }

        private static string Bedingung(Expression node)
        {
            switch (node)
            {
                case BinaryExpression und when node.NodeType == ExpressionType.AndAlso:
                    return Bedingung(und.Left) + Bedingung(und.Right);
                case BinaryExpression gleich when node.NodeType == ExpressionType.Equal:
                    // Only a member on the left of == works here, because a constant on the left
                    // fails the cast, while the library's query translator accepts either order.
                    return Paar((MemberExpression)gleich.Left, "eq:", gleich.Right);
                case MethodCallExpression aufruf when aufruf.Method.Name == "Contains":
                    return Paar((MemberExpression)aufruf.Object, "contains:", aufruf.Arguments[0]);
                // Any other operator, such as || or <, throws here, whereas the library turns
                // these into OData filter expressions as well.
                default:
                    throw new NotSupportedException("Not supported in a query: " + node);
            }
        }

        private static string Paar(MemberExpression member, string op, Expression value)
        {
            object wert = Expression.Lambda(value).Compile().DynamicInvoke();
            return "&" + member.Member.Name + "=" + Uri.EscapeDataString(op + wert);
        }

        public async Task<List<T>> ToListAsync()
        {
            return JsonSerializer.Deserialize<List<T>>(await client.SendAsync(HttpMethod.Get, Path + "?" + query, null));
        }

        public async Task<MobileServiceCollection<T, T>> ToCollectionAsync()
        {
            // Every row is loaded at once here, and the collection never fetches more, while the
            // library's MobileServiceCollection can load further pages as a bound view asks for
            // them.
            return new MobileServiceCollection<T, T>(await ToListAsync());
        }

        public Task InsertAsync(T item)
        {
            return Senden(HttpMethod.Post, Path, item);
        }

        public Task UpdateAsync(T item)
        {
            return Senden(HttpMethod.Patch, Path + "/" + Id(item), item);
        }

        public Task DeleteAsync(T item)
        {
            return client.SendAsync(HttpMethod.Delete, Path + "/" + Id(item), null);
        }

        private static object Id(T item)
        {
            return typeof(T).GetProperty("Id").GetValue(item);
        }

        // The service's answer (its id, and what its script set) is copied back into the same item.
        private async Task Senden(HttpMethod method, string path, T item)
        {
            T antwort = JsonSerializer.Deserialize<T>(await client.SendAsync(method, path, JsonSerializer.Serialize(item)));
            foreach (var property in typeof(T).GetProperties())
            {
                property.SetValue(item, property.GetValue(antwort));
            }
        }
    }
}
