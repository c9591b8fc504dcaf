using System.Text.Json.Nodes;

namespace EVRARO.Shot;

/// <summary>
/// 장면 파일 스키마의 버전별 변환.
/// </summary>
public static class ShotMigrations
{
    /// <summary>읽은 장면을 현재 스키마로 끌어올린다.</summary>
    public static JsonObject Upgrade(JsonObject scene)
    {
        // A missing, non-integer or out-of-range schema counts as 0, so such scenes are stamped 1.
        var schema = 0;
        if (scene["schema"] is JsonValue v && v.TryGetValue(out int n)) schema = n;
        if (schema < 1) scene["schema"] = 1;
        return scene;
    }
}
