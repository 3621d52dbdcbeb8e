namespace WhaleVPN;

public static class AppConfig
{
    // 网站地址：登录接口与内嵌门户页面
    public static string LoginUrl { get; set; } = "http://whale.vendor.example/api/login.php";
    public static string PcClientBaseUrl { get; set; } = "http://whale.vendor.example/pcclient/";
}
