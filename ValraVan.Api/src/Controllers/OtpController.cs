/*
 * Verifies one-time codes against a challenge and reports OTP status for the signed-in user.
 * Verify rejects a blank challenge id or code with 400 and otherwise returns 200 with the
 * service's result, so a wrong code shows in the body, not the status code.
 */
using ValraVan.Application.Abstractions.Services;
using ValraVan.UI.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/otp")]
[Authorize]
public sealed class OtpController : ControllerBase
{
    private readonly IOtpVerificationService _otpService;
    private readonly IIdentityContext _identity;

    public OtpController(IOtpVerificationService otpService, IIdentityContext identity)
    {
        _otpService = otpService;
        _identity = identity;
    }

    [HttpPost("verify")]
    public async Task<IActionResult> Verify([FromBody] OtpVerifyRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ChallengeId) || string.IsNullOrWhiteSpace(request.Code))
        {
            return BadRequest(new OtpVerificationResult(false, null, "ChallengeId and Code are required"));
        }

        // Without a user id, the literal "unknown" is passed as the verifying user.
        var result = await _otpService.VerifyAsync(
            request.ChallengeId,
            request.Code,
            _identity.UserId ?? "unknown",
            ct);

        return Ok(result);
    }

    [HttpGet("status")]
    public IActionResult GetStatus() =>
        Ok(_otpService.GetStatus(_identity.Email));
}
