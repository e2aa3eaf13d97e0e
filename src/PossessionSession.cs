/*
 * Adds up possession time and reports when a hold must end: limit reached or button released;
 * non-positive steps change nothing.
 */
using BoplFixedMath;

namespace BoplArsenal
{
  public sealed class PossessionSession
  {
    public Fix Elapsed { get; private set; }
    public bool Advance(Fix delta, Fix duration, bool buttonDown)
    {
      if (delta <= Fix.Zero)
        return false;
      this.Elapsed += delta;
      return this.Elapsed >= duration || !buttonDown;
    }
  }
}
