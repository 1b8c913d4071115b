/*
 * Declares generating a token, signing and verifying a payload with it, and checking its age
 * against maxAge.
 */
using System;

namespace ZalroRia.PipeHandling.Security
{
  public interface IPipeAuthenticationService
  {
    string GenerateToken();

    string SignMessage(string payload, string token);

    bool VerifySignature(string payload, string signature, string token);

    bool IsTokenValid(string token, TimeSpan maxAge);
  }
}
