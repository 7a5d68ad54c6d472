/*
 * Tests small helpers. They cover bucketing dates against a fixed current time, finding query
 * files on the shell's command line, and detecting a running instance and mutex timeouts while
 * another thread holds the instance or mutex. They also check that error reporting rethrows in
 * test mode.
 */
using System;
using System.Linq;
using Xunit;

namespace ZalriLio.SqlPrompt.TabHistory.Tests
{
    public sealed class UtilityTests
    {
        [Fact]
        public void BucketsDatesByHowLongAgo()
        {
            // The current time is fixed at 09:00 so the results do not depend on the clock. The
            // dates below lie 0, 1, 3, 8, 15, 29 and 46 days back, and then over 200 days back;
            // each gives the bucket at the same position in the expected list.
            var bucketer = new HistoricDateTimeBucketer(new DateTime(2026, 12, 31, 9, 0, 0));

            var buckets = new[] { "2026-12-31", "2026-12-30", "2026-12-28", "2026-12-23", "2026-12-16", "2026-12-02", "2026-11-15", "2026-06-01" }
                .Select(date => bucketer.CalculateBucket(DateTime.Parse(date)));

            Assert.Equal(new[] { "Today", "Yesterday", "This Week", "Last Week", "Two Weeks Ago", "This Month", "Last Month", "Older" }, buckets);
        }

        [Fact]
        public void FindsQueryFilesOnCommandLine()
        {
            Assert.True(new SsmsCommandLineParser("C:\\Query.sql").WasOpenedWithSpecificQuery());
            Assert.False(new SsmsCommandLineParser("-nosplash").WasOpenedWithSpecificQuery());
            // A null command line gives false rather than throwing.
            Assert.False(new SsmsCommandLineParser(null).WasOpenedWithSpecificQuery());
        }

        [Fact]
        public void CommandLineOptionValuesAreNotFiles()
        {
            // The words after -S, -d, /U, -P and -log are taken as option values, not files. -E
            // takes no value, so the quoted path after it is returned with its quotes, and the
            // comma-separated list is split into two names.
            var parser = new SsmsCommandLineParser("-S server -d db /U user -P secret -log log.txt -E \"C:\\My Queries\\a.sql\" b.sql,c.sql");

            Assert.Equal(new[] { "\"C:\\My Queries\\a.sql\"", "b.sql", "c.sql" }, parser.GetQueryFileNames());
        }

        [Fact]
        public void InstanceIsRunningWhileAnotherThreadHoldsIt()
        {
            var instanceId = Guid.NewGuid().ToString();
            // The checking manager uses an id of its own, different from the one being checked.
            var instanceManager = new InstanceManager(Guid.NewGuid().ToString());

            using (new HeldOnOtherThread(() => new InstanceManager(instanceId)))
            {
                Assert.True(instanceManager.IsInstanceRunning(instanceId));
            }
            // Once the holding thread has disposed its manager, the instance no longer counts as
            // running.
            Assert.False(instanceManager.IsInstanceRunning(instanceId));
        }

        [Fact]
        public void MutexTakeTimesOutWhileAnotherThreadHoldsIt()
        {
            var mutexName = Guid.NewGuid().ToString();

            using (new HeldOnOtherThread(() => new MutexWrapper(mutexName).Take("other")))
            {
                // Taking a mutex that another thread holds ends in TimeoutException.
                Assert.Throws<TimeoutException>(() => new MutexWrapper(mutexName).Take("test"));
            }
            // After release, taking the mutex succeeds; it is disposed so the mutex is let go
            // again.
            new MutexWrapper(mutexName).Take("test").Dispose();
        }

        [Fact]
        public void ErrorsComeBackInTestMode()
        {
            ErrorReporting.SetTestMode();

            // In test mode an exception inside DoWithErrorReporting propagates to the caller.
            Assert.Throws<InvalidOperationException>(() => ErrorReporting.DoWithErrorReporting(() => throw new InvalidOperationException()));
        }
    }
}
