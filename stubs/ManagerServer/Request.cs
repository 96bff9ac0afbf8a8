using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace ManagerServer;

/// <summary>
/// One call as the program sends it: the headers, and a JSON body or a form body. Form values are
/// not escaped by the program, so a piece without "key=" belongs to the value before it.
/// </summary>
public sealed class Request
{
    public IHeaderDictionary headers = new HeaderDictionary();
    public JsonObject json = new();
    public Dictionary<string, string> form = new();
    public string body = "";
    public long ip;

    public static async Task<Request> read(HttpContext http)
    {
        var request = new Request { headers = http.Request.Headers };
        using var reader = new StreamReader(http.Request.Body);
        request.body = await reader.ReadToEndAsync();
        if (http.Connection.RemoteIpAddress is { } address)
            request.ip = BinaryPrimitives.ReadUInt32LittleEndian(address.MapToIPv4().GetAddressBytes());
        if (http.Request.ContentType?.StartsWith("application/json") == true)
        {
            try
            {
                request.json = JsonNode.Parse(request.body) as JsonObject ?? new JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }
        else
        {
            string? key = null;
            foreach (var piece in request.body.Split('&'))
            {
                int index = piece.IndexOf('=');
                if (index > 0 && piece[..index].All(i => char.IsAsciiLetterOrDigit(i) || i == '_'))
                {
                    key = piece[..index];
                    request.form[key] = piece[(index + 1)..];
                }
                else if (key != null)
                {
                    request.form[key] += "&" + piece;
                }
            }
        }
        return request;
    }

    public string? header(string name) => headers.TryGetValue(name, out var value) ? value.ToString() : null;
}
