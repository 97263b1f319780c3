/*
 * Fakes the HTTP layer for client tests. Every request is read, then logged to Sent with its
 * method, unescaped URL, body and bearer token, and then answered by the test's own function.
 * MemoryStore supplies a session and counts how many times one is saved. Tests read Sent by
 * position, so entries follow the order of the calls.
 */
using System.Net;
using System.Text;

namespace TeltaLix.Talleres.Core.Tests;

/// <summary>The client's seam: answers every request from the test's own function and keeps what was sent.</summary>
sealed class CaptiveHandler(Func<HttpRequestMessage, string, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public readonly List<(HttpMethod Method, string Url, string Body, string? Bearer)> Sent = [];

    public CaptiveHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer)
        : this((req, body) => Task.FromResult(answer(req, body))) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before recording, so the log and the answer function see the same text;
        // a request without content logs an empty string.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        // Unescaping lets tests match filters such as in.(a1) as typed; the lock guards the list
        // if sends overlap.
        lock (Sent) Sent.Add((request.Method, Uri.UnescapeDataString(request.RequestUri!.ToString()), body, request.Headers.Authorization?.Parameter));
        return await answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>A session store in memory.</summary>
sealed class MemoryStore(Session? session = null) : ISessionStore
{
    public Session? Saved = session;
    public int Saves;
    public Session Load() => Saved!;
    public void Save(Session session) { Saved = session; Saves++; }
}
