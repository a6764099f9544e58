/*
 * Gender values a parsed profile can carry; exactly two exist.
 */
namespace SOLMEVIO.AuthBroker.Core.Profiles;

public enum InstitutionalGender
{
    Male,
    Female
}
