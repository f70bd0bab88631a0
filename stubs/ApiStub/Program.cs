// 替身：云哨兵 API 服务器无法获得，这里只实现客户端调用的接口，账号与任务来自 data.json。
// 启动：dotnet run --project stubs/ApiStub -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

ApiStubServer.Build(args).Run();

public static class ApiStubServer
{
    private static readonly ConcurrentDictionary<string, string> _tokens = new();

    /// <summary>
    /// 会员到期时间：账号都未付费，只有测试在自己的进程里设置
    /// </summary>
    public static readonly ConcurrentDictionary<string, DateTimeOffset> MemberExpireAt = new();

    /// <summary>
    /// 收到的检测结果（仅内存）
    /// </summary>
    public static readonly ConcurrentQueue<JsonElement> Reports = new();

    public static WebApplication Build(string[] args)
    {
        var accounts = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))).RootElement
            .EnumerateArray().ToDictionary(a => a.GetProperty("openId").GetString());
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapPost("/api/auth/login", (JsonElement body) =>
        {
            string openId = body.GetProperty("openId").GetString();
            if (!accounts.TryGetValue(openId, out var account) || account.GetProperty("password").GetString() != body.GetProperty("password").GetString())
            {
                return Results.Json(new { message = "OpenID 或密码错误" }, statusCode: 401);
            }
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = openId;
            return Results.Json(new { token, memberExpireAt = MemberExpireAt.TryGetValue(openId, out var at) ? at : (DateTimeOffset?)null });
        });

        // 网址中的 {base} 换成替身自己的地址
        app.MapGet("/api/tasks", (HttpRequest request) => OpenIdOf(request) is string openId
            ? Results.Text(accounts[openId].GetProperty("tasks").GetRawText().Replace("{base}", $"{request.Scheme}://{request.Host}/"), "application/json")
            : Results.Unauthorized());

        app.MapPost("/api/reports", (HttpRequest request, JsonElement[] results) =>
        {
            if (OpenIdOf(request) == null)
            {
                return Results.Unauthorized();
            }
            Array.ForEach(results, Reports.Enqueue);
            return Results.Ok();
        });

        app.MapGet("/sample", () => "云哨兵示例页面");
        return app;
    }

    private static string OpenIdOf(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _tokens.TryGetValue(header[7..], out var openId) ? openId : null;
    }
}
