// Stand-in for the hosted mobile service: its tables (kept as JSON files in the folder that the
// setting DataDir names), the sign-in stand-in for the provider, and the insert/update script that
// hands out a write SAS for an ad's image in blob storage (the setting Storage: a connection string).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

var app = WebApplication.Create(args);
string dir = app.Configuration["DataDir"] ?? "data";
Directory.CreateDirectory(dir);
var sperre = new object();

T Laden<T>(string name) where T : new()
{
    string datei = Path.Combine(dir, name + ".json");
    return File.Exists(datei) ? JsonSerializer.Deserialize<T>(File.ReadAllText(datei)) : new T();
}

void Speichern(string name, object daten)
{
    File.WriteAllText(Path.Combine(dir, name + ".json"), JsonSerializer.Serialize(daten));
}

// A call that carries a token the service did not hand out is refused.
app.Use(async (context, next) =>
{
    string token = context.Request.Headers["X-ZUMO-AUTH"];
    if (token != null && !Laden<Dictionary<string, string>>("tokens").ContainsKey(token))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

// Sign-in stand-in: answers the account that the body names as "<provider>:<account>" with a new token.
app.MapPost("/login/{provider}", async (string provider, HttpRequest request) =>
{
    string account = await new StreamReader(request.Body).ReadToEndAsync();
    if (account == "")
    {
        return Results.Unauthorized();
    }
    string userId = provider + ":" + account, token = Guid.NewGuid().ToString("N");
    lock (sperre)
    {
        var tokens = Laden<Dictionary<string, string>>("tokens");
        tokens[token] = userId;
        Speichern("tokens", tokens);
    }
    return Results.Json(new { UserId = userId, MobileServiceAuthenticationToken = token }, JsonSerializerOptions.Default);
});

// Each query-string pair "Property=contains:text" or "Property=eq:value" is one condition; $top limits.
app.MapGet("/tables/{table}", (string table, HttpRequest request) =>
{
    IEnumerable<JsonObject> zeilen = Laden<List<JsonObject>>(table);
    foreach (var (name, wert) in request.Query.Where(q => !q.Key.StartsWith("$")))
    {
        string bedingung = wert.ToString(), feld = name;
        zeilen = bedingung.StartsWith("contains:")
            ? zeilen.Where(z => ((string)z[feld] ?? "").Contains(bedingung.Substring(9)))
            : zeilen.Where(z => (string)z[feld] == bedingung.Substring(3));
    }
    if (int.TryParse(request.Query["$top"], out int top))
    {
        zeilen = zeilen.Take(top);
    }
    return Results.Json(zeilen.ToList());
});

app.MapPost("/tables/{table}", async (string table, JsonObject zeile) =>
{
    zeile["Id"] = Guid.NewGuid().ToString();
    await Skript(zeile);
    Ändern(table, zeilen => zeilen.Add(zeile));
    return Results.Json(zeile);
});

app.MapMethods("/tables/{table}/{id}", new[] { "PATCH" }, async (string table, string id, JsonObject zeile) =>
{
    await Skript(zeile);
    bool gefunden = Ändern(table, zeilen => zeilen[zeilen.FindIndex(z => (string)z["Id"] == id)] = zeile);
    return gefunden ? Results.Json(zeile) : Results.NotFound();
});

app.MapDelete("/tables/{table}/{id}", (string table, string id) =>
{
    return Ändern(table, zeilen => zeilen.RemoveAt(zeilen.FindIndex(z => (string)z["Id"] == id)))
        ? Results.Ok() : Results.NotFound();
});

app.Run();

// Changes a table under the lock and stores it; false when the row to change is not there.
bool Ändern(string table, Action<List<JsonObject>> änderung)
{
    lock (sperre)
    {
        var zeilen = Laden<List<JsonObject>>(table);
        try
        {
            änderung(zeilen);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
        Speichern(table, zeilen);
        return true;
    }
}

// The insert/update script: for a row that names a container and a resource, the container is made
// with public read access to its blobs, and the row gets the blob's address and a write SAS for it.
async Task Skript(JsonObject zeile)
{
    string container = (string)zeile["ContainerName"], resource = (string)zeile["ResourceName"];
    if (string.IsNullOrEmpty(container) || string.IsNullOrEmpty(resource))
    {
        return;
    }
    var blobs = CloudStorageAccount.Parse(app.Configuration["Storage"]).CreateCloudBlobClient().GetContainerReference(container);
    await blobs.CreateIfNotExistsAsync(BlobContainerPublicAccessType.Blob, null, null);
    zeile["ImageUri"] = blobs.GetBlockBlobReference(resource).Uri.ToString();
    zeile["SasQueryString"] = blobs.GetSharedAccessSignature(new SharedAccessBlobPolicy
    {
        Permissions = SharedAccessBlobPermissions.Write,
        SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddMinutes(5)
    });
}
