/*
 * Holds one chat stamp's position, token, image source and origin flags.
 */
namespace CylaVik.Reader
{
    internal sealed class Stamp { internal int At, Length; internal string Token, ImageUrl; internal bool FromPlatform, PossibleLiteral; }
}
