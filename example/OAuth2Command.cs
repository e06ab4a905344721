/*
 * Runs an OAuth2 authorization-code exchange and then one refresh through Process. It waits on the
 * Authenticated event after each step. The handler stores the event args and signals an
 * AutoResetEvent, which each successful WaitOne resets, so one event serves both waits. Exit code
 * 0 needs a refresh token within five seconds at each step.
 */
using System;
using System.Threading;
using BravaLor.Api.OAuth2;
using BravaLor.Api.OAuth2.Authentication;

namespace Example
{
    /// <summary>
    /// oauth2 baseUri tokenEndPoint clientId secret code: exchanges the code, prints the refresh
    /// token, refreshes once and prints the new one.
    /// </summary>
    public static class OAuth2Command
    {
        public static int Run(string[] args)
        {
            var settings = new Settings(
                new ServerAuthenticationSettings(args[1], "https://localhost/redirect", args[2], "", ""),
                new ClientAuthenticationSettings(args[3], "", args[4]));
            var process = new Process(settings);
            AuthenticatedEventArgs result = null;
            var done = new AutoResetEvent(false);
            process.Authenticated += (sender, e) => { result = e; done.Set(); };

            process.AuthorizationCode = args[5];
            // A timeout and an answer without a refresh token both give exit code 1.
            if (!done.WaitOne(TimeSpan.FromSeconds(5)) || result?.RefreshToken == null)
            {
                Console.WriteLine("No token");
                return 1;
            }
            Console.WriteLine("Refresh token: " + result.RefreshToken);

            process.RefreshToken = result.RefreshToken;
            // The first WaitOne has already reset the event, so this wait passes only when the
            // handler runs again after RefreshToken is set.
            if (!done.WaitOne(TimeSpan.FromSeconds(5)) || result?.RefreshToken == null)
            {
                Console.WriteLine("Refresh refused");
                return 1;
            }
            Console.WriteLine("New refresh token: " + result.RefreshToken);
            return 0;
        }
    }
}
