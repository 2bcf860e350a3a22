/*
 * Declares account operations: changing the password and managing the account's phone number,
 * which is read, confirmed by starting a verification and then verifying the received code, or
 * deleted.
 */
using TelroRex.Core.Application.DTOs;

namespace TelroRex.Core.Application.Ports;

public interface IAccountRepository
{
    Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default);

    Task<PhoneStatusDto> GetPhoneAsync(CancellationToken cancellationToken = default);
    Task StartPhoneVerificationAsync(string phoneE164, CancellationToken cancellationToken = default);
    Task VerifyPhoneAsync(string phoneE164, string code, CancellationToken cancellationToken = default);
    Task DeletePhoneAsync(CancellationToken cancellationToken = default);
}
