using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Api;

namespace TelroRex.Core.Application.UseCases;

/// <summary>查询 Boost AI 智能调度的返回。</summary>
public sealed record BoostAiRouteResult
{
    /// <summary>是否成功。当且仅当成功时 <see cref="Response"/> 非 null；失败时降级路径由调用方决定（例如使用 Mesh 推荐）。</summary>
    public required bool IsSuccess { get; init; }

    /// <summary>失败描述；不得包含 token、user_id 或 auth.json 内容。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>服务端返回的智能调度数据；失败时为 null。</summary>
    public BoostAiRouteResponse? Response { get; init; }

    /// <summary>
    /// Sets only IsSuccess and Response, so ErrorMessage stays null on success. The response is
    /// stored as given, with no null check here.
    /// </summary>
    public static BoostAiRouteResult Success(BoostAiRouteResponse response)
        => new() { IsSuccess = true, Response = response };

    /// <summary>
    /// Leaves Response null, so callers must branch on IsSuccess before reading it and choose their
    /// own fallback route.
    /// </summary>
    public static BoostAiRouteResult Failure(string errorMessage)
        => new() { IsSuccess = false, ErrorMessage = errorMessage };
}
