/*
 * Tests OAuth2Client and its Process against the stub token endpoint. ExampleClient gives the
 * client its settings, runs Initialize and exposes Process so that results can be compared.
 * Authentication completes asynchronously: Await subscribes to Authenticated, starts the request
 * and blocks for up to ten seconds, then returns the event arguments, which are null when an
 * exchange or refresh failed. The Process tests also check that callers queued with GetAccessCode
 * before any code is set are answered only after a successful exchange.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BravaLor.Api.OAuth2;
using BravaLor.Api.OAuth2.Authentication;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("stub")]
    public class OAuth2Tests
    {
        private readonly StubFixture stub;

        public OAuth2Tests(StubFixture stub) { this.stub = stub; }

        /// <summary>
        /// Only the secret can be varied; the server and client values are ones the stub's token
        /// endpoint accepts.
        /// </summary>
        private static Settings ExampleSettings(string secret = "example-secret") => new Settings(
            new ServerAuthenticationSettings("https://oauth2.example", "https://localhost/redirect", "/token", "", ""),
            new ClientAuthenticationSettings("example-client", "", secret));

        private class ExampleClient : OAuth2Client
        {
            public ExampleClient(Settings settings) { Settings = settings; Initialize(); }
            public Process CurrentProcess => Process;
        }

        private static AuthenticatedEventArgs Await(Action<EventHandler<AuthenticatedEventArgs>> subscribe, Action start)
        {
            AuthenticatedEventArgs result = null;
            var done = new ManualResetEventSlim();
            // The handler stores the arguments before Set, so the caller reads them only after the
            // event was raised.
            subscribe((sender, e) => { result = e; done.Set(); });
            start();
            // The wait is bounded so that an event that is never raised fails the test instead of
            // hanging it.
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)), "Authenticated was not raised");
            return result;
        }

        [Fact]
        public void ExchangedCodeCarriesRefreshTokenAndAuthenticateRefreshes()
        {
            var client = new ExampleClient(ExampleSettings());
            var first = Await(h => client.Authenticated += h, () => client.Authorize("example-code"));
            Assert.False(string.IsNullOrEmpty(first.RefreshToken));
            Assert.True(client.HasAuthenticated);

            var second = new ExampleClient(ExampleSettings());
            // A second client refreshes with the first refresh token, and the answer must carry a
            // different refresh token.
            var refreshed = Await(h => second.Authenticated += h, () => second.Authenticate(first.RefreshToken));
            Assert.False(string.IsNullOrEmpty(refreshed.RefreshToken));
            Assert.NotEqual(first.RefreshToken, refreshed.RefreshToken);
        }

        [Fact]
        public void RefusedRefreshRaisesNullAndKeepsPreviousResult()
        {
            var client = new ExampleClient(ExampleSettings());
            var first = Await(h => client.Authenticated += h, () => client.Authorize("example-code"));
            // Kept so the test can check by reference that a refused refresh leaves the stored
            // result in place.
            var previous = client.CurrentProcess.AuthenticationResult;

            bool failed = false;
            client.AuthenticationFailed += (sender, e) => failed = true;
            // The prefixed refresh token is refused: Authenticated is raised with null and
            // AuthenticationFailed fires too.
            var refused = Await(h => client.Authenticated += h, () => client.Authenticate("spent-" + first.RefreshToken));
            Assert.Null(refused);
            Assert.True(failed);
            Assert.Same(previous, client.CurrentProcess.AuthenticationResult);
        }

        [Fact]
        public void RejectedOrUnsentCodeRaisesNullAndQueuedCallersWaitForTheNextExchange()
        {
            var process = new Process(ExampleSettings());
            string answer = null;
            // The callback is queued before any authorization code exists, so no token can answer
            // it yet.
            process.GetAccessCode(token => answer = token);
            Assert.Null(Await(h => process.Authenticated += h, () => process.AuthorizationCode = "wrong-code"));
            // The rejected code leaves the queued callback waiting; it fires only after the
            // successful exchange that follows.
            Assert.Null(answer);
            Assert.NotNull(Await(h => process.Authenticated += h, () => process.AuthorizationCode = "example-code"));
            Assert.Equal(process.AuthenticationResult.access_token, answer);

            // A token endpoint that refuses the connection.
            string closed;
            // Starting and then disposing a server gives an address nothing listens on, so the
            // token request cannot connect.
            using (var server = new StubServer.StubServer(StubFixture.SampleData()).Start())
                closed = server.BaseAddress.TrimEnd('/');
            var unreachable = new Process(new Settings(
                new ServerAuthenticationSettings(closed, "https://localhost/redirect", "/token", "", ""),
                new ClientAuthenticationSettings("example-client", "", "example-secret")));
            Assert.Null(Await(h => unreachable.Authenticated += h, () => unreachable.AuthorizationCode = "example-code"));
        }

        [Fact]
        public void QueuedCallersAreAnsweredWithTheNewToken()
        {
            var process = new Process(ExampleSettings());
            var answers = new List<string>();
            // Two callbacks are queued, each signals once, so the wait ends only after both were
            // answered.
            var done = new CountdownEvent(2);
            process.GetAccessCode(token => { answers.Add(token); done.Signal(); });
            process.GetAccessCode(token => { answers.Add(token); done.Signal(); });
            Assert.Empty(answers);

            process.AuthorizationCode = "example-code";
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { process.AuthenticationResult.access_token, process.AuthenticationResult.access_token }, answers);
            Assert.False(string.IsNullOrEmpty(answers[0]));
        }

        [Fact]
        public void MessagingUtilsEscapesRfc3986Characters()
        {
            // Besides the space, each of ! * ' ( ) is percent-encoded with uppercase hex.
            Assert.Equal("a%20b%21%2A%27%28%29", MessagingUtils.EscapeUriDataStringRfc3986("a b!*'()"));
            // Pairs are joined with & in insertion order, and keys and values are escaped the same
            // way.
            Assert.Equal("code=x%2Fy&state=%28s%29", MessagingUtils.CreateQueryString(new Dictionary<string, string> { { "code", "x/y" }, { "state", "(s)" } }));
        }
    }
}
