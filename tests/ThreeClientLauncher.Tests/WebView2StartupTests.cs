/*
 * Drives WebView2Startup.RunAsync with stub callbacks that count probes, initializations, resets
 * and install offers, and a stop flag the tests can set. The tests pin down the retry rules: a
 * missing runtime is offered once, a disconnected COM error nested inside wrappers gets one reset
 * and retry, other failures reset and propagate, and a decline or stop ends with false.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace TalroLio.ThreeClientLauncher.Tests
{
    public sealed class WebView2StartupTests
    {
        private int probes;
        private int initializations;
        private int resets;
        private int offers;
        private bool stopped;

        /// <summary>
        /// Initialize receives the attempt number, starting at 1 because the counter is
        /// pre-incremented.
        /// </summary>
        private Task<bool> Run(Action probe, Func<int, Task> initialize, bool installAccepted = true)
        {
            return WebView2Startup.RunAsync(
                () => { probes++; probe(); },
                () => initialize(++initializations),
                () => resets++,
                () => { offers++; return Task.FromResult(installAccepted); },
                () => stopped,
                exception => { });
        }

        /// <summary>
        /// The COM error sits two levels below the outer exception, so RunAsync must search inner
        /// exceptions to recognise it.
        /// </summary>
        private static Exception Disconnected()
        {
            return new InvalidOperationException("wrapped", new AggregateException(
                new COMException("RPC_E_DISCONNECTED", unchecked((int)0x80010108))));
        }

        [Fact]
        public async Task MissingRuntimeIsOfferedOnceThenPropagates()
        {
            await Assert.ThrowsAsync<WebView2RuntimeNotFoundException>(() => Run(
                () => { throw new WebView2RuntimeNotFoundException(); },
                attempt => Task.CompletedTask));

            Assert.Equal(1, offers);
            // Two probes: one before the accepted offer and one after it; the second still throws,
            // so the exception propagates without any initialization.
            Assert.Equal(2, probes);
            Assert.Equal(0, initializations);
        }

        [Fact]
        public async Task DeclinedInstallEndsWithFalse()
        {
            Assert.False(await Run(
                () => { throw new WebView2RuntimeNotFoundException(); },
                attempt => Task.CompletedTask,
                installAccepted: false));

            Assert.Equal(0, initializations);
        }

        [Fact]
        public async Task DisconnectResetsAndRetriesOnce()
        {
            // The first attempt disconnects and the second succeeds: one reset, then true.
            Assert.True(await Run(() => { }, attempt => attempt == 1 ? Task.FromException(Disconnected()) : Task.CompletedTask));
            Assert.Equal(1, resets);

            // Counters are cleared so the second scenario is counted on its own.
            initializations = resets = 0;
            await Assert.ThrowsAsync<InvalidOperationException>(() => Run(() => { }, attempt => Task.FromException(Disconnected())));
            // Both attempts disconnect: two initializations and two resets, then the outer
            // exception propagates.
            Assert.Equal(2, initializations);
            Assert.Equal(2, resets);
        }

        [Fact]
        public async Task OtherFailureResetsAndPropagates()
        {
            await Assert.ThrowsAsync<COMException>(() => Run(
                () => { },
                attempt => Task.FromException(new COMException("E_FAIL", unchecked((int)0x80004005)))));

            // An error other than disconnection gets no retry, only one reset.
            Assert.Equal(1, initializations);
            Assert.Equal(1, resets);
        }

        [Fact]
        public async Task StopDuringInitializationEndsWithFalse()
        {
            // The stop flag set during initialization makes the result false even though
            // initialization succeeded.
            Assert.False(await Run(() => { }, attempt => { stopped = true; return Task.CompletedTask; }));
        }
    }
}
