using OBMENIA.Licensing.Models;
using OBMENIA.Licensing.Services;

namespace OBMENIA.Tests.Licensing;

public class LicenseValidatorTests
{
    [Fact]
    public void Token_signed_by_a_trusted_key_verifies_and_validates_for_this_computer()
    {
        var validator = LicenseTestKit.Validator();
        var token = LicenseTestKit.Token();

        Assert.Equal(SignatureVerdict.Verified, validator.VerifySignature(token));
        var license = validator.ParseJwt(token)!;
        Assert.Equal("TEST-KEY", license.LicenseKey);
        Assert.Equal(LicenseStatus.Valid, validator.ValidateLocally(license, LicenseTestKit.ComputerId).Status);
    }

    [Fact]
    public void Tampered_token_and_other_algorithms_do_not_verify()
    {
        var validator = LicenseTestKit.Validator();
        var parts = LicenseTestKit.Token().Split('.');
        var tampered = parts[0] + "." + LicenseTestKit.Token(computerId: "999999999999999").Split('.')[1] + "." + parts[2];

        Assert.Equal(SignatureVerdict.Invalid, validator.VerifySignature(tampered));
        Assert.Equal(SignatureVerdict.Invalid, validator.VerifySignature(LicenseTestKit.Token(alg: "none")));
        Assert.Equal(SignatureVerdict.Legacy, validator.VerifySignature(LicenseTestKit.Token(alg: "HS256")));
        // The compiled-in keys do not know the test key.
        Assert.Equal(SignatureVerdict.Invalid,
            new LicenseValidator(Microsoft.Extensions.Logging.Abstractions.NullLogger<LicenseValidator>.Instance).VerifySignature(LicenseTestKit.Token()));
    }

    [Fact]
    public void Licence_for_another_computer_is_refused()
    {
        var validator = LicenseTestKit.Validator();
        var license = validator.ParseJwt(LicenseTestKit.Token(computerId: "999999999999999"))!;

        var result = validator.ValidateLocally(license, LicenseTestKit.ComputerId);

        Assert.Equal(LicenseStatus.None, result.Status);
        Assert.Null(result.License);
    }
}
