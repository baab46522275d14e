/*
 * Immutable records hold an organization's details and two signers, director and accountant, each
 * a name plus position.
 */
namespace Tunnel
{
    internal sealed record SignerInfo(string name, string position);

    internal sealed record OrgSignersInfo(
        string       fullName,
        string       inn,
        string       address,
        SignerInfo   director,
        SignerInfo   accountant);
}
