/*
 * Checks AppIdlePolicy against a clock the test moves by hand: when an idle relock falls due, and
 * which pairs of flags require a relock on closing.
 */
using System;
using Xunit;

namespace FolderLocker.Tests
{
    public class AppIdlePolicyTests
    {
        [Fact]
        public void RelockIsDueAfterTenIdleMinutesOnlyWhenIdleWithOpenFolders()
        {
            TimeSpan now = TimeSpan.FromMinutes(3);
            // The lambda captures now, so later assignments move the clock; built at 3 minutes,
            // 12.9 is 9.9 minutes later and not due, while 13 is exactly ten.
            var policy = new AppIdlePolicy(() => now);
            now = TimeSpan.FromMinutes(12.9);
            Assert.False(policy.ShouldRelock(false, true));
            now = TimeSpan.FromMinutes(13);
            Assert.True(policy.ShouldRelock(false, true));
            Assert.False(policy.ShouldRelock(true, true));
            Assert.False(policy.ShouldRelock(false, false));
            policy.NotifyActivity();
            Assert.False(policy.ShouldRelock(false, true));
        }

        [Fact]
        public void ClosingRelocksWhileBusyOrWithOpenFolders()
        {
            Assert.True(AppIdlePolicy.RequiresRelockOnClose(true, false));
            Assert.True(AppIdlePolicy.RequiresRelockOnClose(false, true));
            Assert.False(AppIdlePolicy.RequiresRelockOnClose(false, false));
        }
    }
}
