/*
 * Protects and unprotects ledger bytes with entropy and a scope, mirroring the ProtectedData
 * signature.
 */
using System.Security.Cryptography;

namespace VelviRo.Core.Licensing;

internal interface ILedgerProtector
{
    byte[] Protect(byte[] data, byte[] entropy, DataProtectionScope scope);

    byte[] Unprotect(byte[] blob, byte[] entropy, DataProtectionScope scope);
}
