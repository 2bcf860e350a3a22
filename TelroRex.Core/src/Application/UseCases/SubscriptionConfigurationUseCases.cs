using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Api;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// 查询 Boost 分流配置的返回。
/// </summary>
public sealed record SplitTrafficConfigResult
{
    /// <summary>
    /// 是否成功。
    /// 当且仅当成功时 <see cref="Response"/> 非 null。
    /// </summary>
    public required bool IsSuccess { get; init; }

    /// <summary>失败描述；不得包含 token、user_id 或 auth.json 内容。成功时为 null。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>分流配置数据；失败时为 null。</summary>
    public SplitTrafficConfigResponse? Response { get; init; }

    /// <summary>
    /// ErrorMessage stays null here, which keeps the rule that exactly one of Response and
    /// ErrorMessage is set.
    /// </summary>
    public static SplitTrafficConfigResult Success(SplitTrafficConfigResponse response)
        => new() { IsSuccess = true, Response = response };

    /// <summary>
    /// 参数 errorMessage 仅用于诊断，不得包含敏感内容。
    /// </summary>
    public static SplitTrafficConfigResult Failure(string errorMessage)
        => new() { IsSuccess = false, ErrorMessage = errorMessage };
}

/// <summary>
/// 保存订阅配置的返回。
/// </summary>
public sealed record SaveConfigResult
{
    /// <summary>是否成功。</summary>
    public required bool IsSuccess { get; init; }

    /// <summary>失败描述（不含敏感信息）；成功时为 null。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Saving returns no payload, so success carries only the flag.
    /// </summary>
    public static SaveConfigResult Success()
        => new() { IsSuccess = true };

    /// <summary>
    /// The message is stored as given, so anything put in it reaches whoever logs or shows the
    /// result.
    /// </summary>
    public static SaveConfigResult Failure(string errorMessage)
        => new() { IsSuccess = false, ErrorMessage = errorMessage };
}

/// <summary>
/// Subscription Gateway 可重试瞬时异常。
/// 原始异常通过 <see cref="Exception.InnerException"/> 保留以便上层诊断。
/// </summary>
public sealed class SubscriptionTransientException : Exception
{
    /// <summary>
    /// Use when no underlying exception exists, for example a retryable status code; InnerException
    /// is then null.
    /// </summary>
    public SubscriptionTransientException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Wraps the caught exception so upper layers can inspect the original cause while still
    /// treating the failure as retryable.
    /// </summary>
    public SubscriptionTransientException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
