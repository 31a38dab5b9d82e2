using System.Collections.Generic;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Builds the PowerShell commands that verify a password and reset one, and classifies the
    /// verification output. Values travel as environment variables and are never pasted into the
    /// script text.
    /// </summary>
    internal static class PowerShellAuthCommand
    {
        // Environment variable names read by the verification script.
        internal const string VerifyDomainVar = "PS_DOMAIN";
        /// <summary>
        /// These names must match the $env: references inside VerifyPasswordScript. If one side is
        /// renamed, the script reads $null instead of failing.
        /// </summary>
        internal const string VerifyUserVar = "PS_USER";
        internal const string VerifyPasswordVar = "PS_PASSWORD";

        // Environment variable names read by the reset script.
        internal const string ResetNewPasswordVar = "PS_NEWPASS";
        /// <summary>
        /// These names must match the $env: references inside the reset script, and the same $null
        /// rule applies.
        /// </summary>
        internal const string ResetUserDnVar = "PS_USERDN";
        internal const string ResetMustChangeVar = "PS_MUSTCHANGE";

        /// <summary>
        /// Binds to the domain with the supplied credentials and prints whether that succeeded.
        /// </summary>
        internal const string VerifyPasswordScript = "\n$path = \"LDAP://\" + $env:PS_DOMAIN\n$directory = New-Object System.DirectoryServices.DirectoryEntry($path, $env:PS_USER, $env:PS_PASSWORD)\nif ($directory.name -eq $null)\n{\n    write-host \"Authentication Failed - please verify your username and password.\"\n    exit\n}\nelse\n{\n    write-host \"Successfully verified.\"\n}";

        /// <summary>
        /// Markers printed by <see cref="VerifyPasswordScript"/>; any other output is
        /// <see cref="VerifyOutcome.Unrecognized"/>.
        /// </summary>
        internal const string VerifySuccessMarker = "Successfully verified.";
        /// <summary>
        /// Matched with Contains, so extra text or line breaks around the marker do not matter. The
        /// match is ordinal and case-sensitive.
        /// </summary>
        internal const string VerifyFailureMarker = "Authentication Failed";

        internal static PowerShellCommand BuildVerifyPassword(string user, string password, string domain)
        {
            // The values go through the environment, so quotes or $ in a password cannot change
            // the script.
            Dictionary<string, string> environment = new Dictionary<string, string>
            {
                [VerifyDomainVar] = domain,
                [VerifyUserVar] = user,
                [VerifyPasswordVar] = password
            };

            return new PowerShellCommand(VerifyPasswordScript, environment);
        }

        /// <summary>
        /// Sets the new password and <c>pwdLastSet</c> (0 to force a change at next logon, -1
        /// otherwise), then prints either success or a classified error message.
        /// </summary>
        private const string ResetPasswordScript = "\n$newPass = $env:PS_NEWPASS\n$userDN = $env:PS_USERDN\n$mustChange = [System.Convert]::ToBoolean($env:PS_MUSTCHANGE)\ntry\n{\n    $user = [ADSI]\"LDAP://$userDN\"\n    $user.SetPassword($newPass)\n    if ($mustChange) {\n        $user.Put(\"pwdLastSet\", 0)\n    } else {\n        $user.Put(\"pwdLastSet\", -1)\n    }\n    $user.SetInfo()\n    write-host \"Password Reset Successful\"\n}\ncatch\n{\n    $msg = $_.Exception.Message\n    if ($_.Exception.InnerException) { $msg = $_.Exception.InnerException.Message }\n    if ($msg -match \"constraint|password does not meet|policy\") {\n        write-host \"The password does not meet the length, complexity, or history requirement of the domain.\"\n    } elseif ($msg -match \"access|denied|Insufficient|permission\") {\n        write-host \"Insufficient access rights to perform the operation\"\n    } else {\n        write-host \"$msg -Source: $($_.FullyQualifiedErrorId)\"\n    }\n}";

        /// <summary>
        /// Classifies stdout of <see cref="VerifyPasswordScript"/>. The failure marker is checked
        /// first.
        /// </summary>
        internal static VerifyOutcome ClassifyVerifyOutput(string stdout)
        {
            // Null output is Unrecognized, not a failure.
            if (stdout == null) return VerifyOutcome.Unrecognized;
            // Checking failure before success means output that holds both markers counts as a
            // failure.
            if (stdout.Contains(VerifyFailureMarker)) return VerifyOutcome.AuthenticationFailed;
            if (stdout.Contains(VerifySuccessMarker)) return VerifyOutcome.Success;

            return VerifyOutcome.Unrecognized;
        }

        /// <summary>
        /// True when user, password and domain are all non-empty.
        /// </summary>
        internal static bool HasRequiredVerifyInputs(string user, string password, string domain)
        {
            // IsNullOrEmpty lets whitespace-only values through.
            return !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(domain);
        }

        /// <summary>
        /// The reset script prints "Password Reset Successful" or one of three error forms. Callers
        /// classify on that text, so changing the messages changes the outcomes.
        /// </summary>
        internal static PowerShellCommand BuildResetPassword(string userDN, string newPassword, bool mustChangeAtLogin)
        {
            Dictionary<string, string> environment = new Dictionary<string, string>
            {
                [ResetNewPasswordVar] = newPassword,
                [ResetUserDnVar] = userDN,
                // "True"/"False" round-trip through `[System.Convert]::ToBoolean`
                // in the script, which accepts exactly those two spellings.
                [ResetMustChangeVar] = mustChangeAtLogin.ToString()
            };

            return new PowerShellCommand(ResetPasswordScript, environment);
        }

        /// <summary>
        /// True when the user DN and the new password are both non-empty.
        /// </summary>
        internal static bool HasRequiredResetInputs(string userDN, string newPassword)
        {
            return !string.IsNullOrEmpty(userDN) && !string.IsNullOrEmpty(newPassword);
        }
    }

    /// <summary>
    /// A PowerShell invocation: the script text and the environment variables that go with it.
    /// </summary>
    internal sealed class PowerShellCommand
    {
        /// <summary>
        /// The dictionary is kept as passed, so later changes by the caller show through.
        /// </summary>
        internal string Script { get; }
        internal IReadOnlyDictionary<string, string> Environment { get; }

        internal PowerShellCommand(string script, IReadOnlyDictionary<string, string> environment)
        {
            Script = script;
            Environment = environment;
        }
    }
}
