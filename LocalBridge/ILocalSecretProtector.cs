/*
 * Turns a secret string into a protected form and back, naming its scheme.
 */
namespace LocalBridge;

public interface ILocalSecretProtector
{
	string ProtectionScheme { get; }
	string Protect(string value);
	string Unprotect(string protectedValue);
}
