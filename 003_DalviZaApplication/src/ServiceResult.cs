/*
 * Builds operation outcomes: Succeed sets Ok with an optional entity Id, while Fail leaves Ok
 * false and stores the message.
 */
namespace DalviZa.Application;

/// <summary>
/// 服务操作的统一返回值:成功时可带上实体 Id,失败时带错误信息。
/// </summary>
public record ServiceResult
{
    public bool Ok { get; init; }
    /// <summary>
    /// Succeed never sets this, so successful results carry an empty string rather than null.
    /// </summary>
    public string Error { get; init; } = "";
    public Guid? EntityId { get; init; }

    public static ServiceResult Succeed(Guid? id = null) => new() { Ok = true, EntityId = id };

    public static ServiceResult Fail(string error) => new() { Ok = false, Error = error };
}
