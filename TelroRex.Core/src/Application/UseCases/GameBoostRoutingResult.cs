/*
 * Defines the result shapes the GameBoost use cases return: a plain success flag with an error
 * message, and a generic variant that also carries a response. ErrorMessage defaults to an empty
 * string, so a success has an empty message rather than null.
 */
namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Result of a GameBoost routing operation.
/// </summary>
public sealed record GameBoostRoutingResult
{
    public bool IsSuccess { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;

    public static GameBoostRoutingResult Success() => new() { IsSuccess = true };

    public static GameBoostRoutingResult Failure(string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorMessage = errorMessage
    };
}

/// <summary>
/// Typed result wrapper for GameBoost routing operations that return a response.
/// </summary>
public sealed record GameBoostRoutingResult<T>
{
    public bool IsSuccess { get; init; }
    public T? Response { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
}

public static class GameBoostRoutingResults
{
    public static GameBoostRoutingResult<T> Success<T>(T response) => new()
    {
        IsSuccess = true,
        Response = response
    };

    /// <summary>
    /// T cannot be inferred from a string, so callers name it, e.g.
    /// Failure&lt;GameBoostStatusDto&gt;("..."), and Response stays at its default.
    /// </summary>
    public static GameBoostRoutingResult<T> Failure<T>(string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorMessage = errorMessage
    };
}
