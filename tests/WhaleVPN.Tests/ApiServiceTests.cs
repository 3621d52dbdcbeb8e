using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using WhaleVPN;
using WhaleVPN.Models;
using WhaleVPN.Services;
using Xunit;

namespace WhaleVPN.Tests;

public class ApiServiceTests
{
    // Answers the one login request on a loopback HttpListener and returns what LoginAsync made of it.
    private static async Task<(LoginResponse? Response, string Form)> LoginAgainst(int status, string body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        AppConfig.LoginUrl = $"http://127.0.0.1:{port}/api/login.php";
        var login = new ApiService().LoginAsync("alice", "p@ss", 1);

        var context = await listener.GetContextAsync();
        string form = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = status;
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        return (await login, form);
    }

    [Fact]
    public async Task Login_Success_PostsTheAccountAndReturnsUserData()
    {
        var (response, form) = await LoginAgainst(200, "{\"status\":200,\"code\":200,\"data\":{\"expireAt\":\"2027-03-01 12:00\"}}");

        Assert.Equal("username=alice&password=p%40ss", form);
        Assert.Equal(200, response!.Status);
        Assert.Equal("2027-03-01 12:00", response.Data!.DisplayExpireTime);
    }

    [Fact]
    public async Task Login_Refused_KeepsStatusCodeAndMessage()
    {
        var (response, _) = await LoginAgainst(200, "{\"status\":0,\"code\":401,\"msg\":\"账号或密码错误\"}");

        Assert.Equal(0, response!.Status);
        Assert.Equal(401, response.Code);
        Assert.Equal("账号或密码错误", response.Msg);
        Assert.Null(response.Data);
    }

    [Theory]
    [InlineData(200, "  ", "登录接口没有返回内容")]
    [InlineData(404, "<html>Not Found</html>", "登录接口地址不存在，请检查本地网站目录是否已更新")]
    [InlineData(200, "Fatal error: PHP", "登录接口返回的不是JSON，请检查网站PHP错误")]
    [InlineData(200, "{\"status\":200,", "登录接口JSON格式错误")]
    public async Task Login_BadResponse_GivesItsOwnMessage(int status, string body, string message)
    {
        var (response, _) = await LoginAgainst(status, body);

        Assert.Equal(500, response!.Code);
        Assert.Equal(message, response.Message);
    }

    private static List<Area> ParseAreas(string json) => (List<Area>)typeof(ApiService)
        .GetMethod("ParseAreas", BindingFlags.NonPublic | BindingFlags.Static)!
        .Invoke(null, [json])!;

    [Fact]
    public void ParseAreas_ReadsGroupsAndNodes()
    {
        var areas = ParseAreas("""
            {"data":[
              {"name":"广东","areas":[
                {"name":"广州1","address":"gz1.example","status":1,"ping":35},
                {"name":"深圳2","ip":"10.0.0.2","status":0},
                {"name":"无地址","status":1}]},
              {"areas":[{"name":"香港","address":"hk.example","status":1}]}]}
            """);

        Assert.Equal(3, areas.Count);
        Assert.True(areas[0].IsActive);
        Assert.Equal(("广州1", "gz1.example", 35, "广东"), (areas[0].Name, areas[0].Address, areas[0].Ping, areas[0].Pname));
        Assert.False(areas[1].IsActive);
        Assert.Equal("10.0.0.2", areas[1].Address);
        Assert.Equal("其他", areas[2].Pname);
    }

    [Fact]
    public void ParseAreas_NotJson_GivesEmptyList()
    {
        Assert.Empty(ParseAreas("<html>502 Bad Gateway</html>"));
    }
}
