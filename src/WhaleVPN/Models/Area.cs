using System.Text.Json.Nodes;

namespace WhaleVPN.Models;

public class Area
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string Status { get; set; } = "0";
    public JsonNode? Hybrid { get; set; }
    public int Ping { get; set; }
    public string? Pname { get; set; }

    public bool IsActive => Status == "1";
}

public class AreaItem
{
    public Area Area { get; set; } = new();
    public bool IsSelected { get; set; }
    public string DisplayName => Area.Name ?? Area.Address ?? "";
    public string? Address => Area.Address;
}

public class ProvinceGroup
{
    public string ProvinceName { get; set; } = "";
    public List<AreaItem> Areas { get; } = new();
}
