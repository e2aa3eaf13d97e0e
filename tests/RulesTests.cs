/*
 * Checks the plug-in's pure rules, with no host or shared state: the pool's byte encoding and
 * catalog hash, candidate choice, icon layout and paging, portal ray and exit maths, and the
 * expansion formulas.
 */
using System;
using BoplArsenal;
using BoplFixedMath;
using Xunit;

namespace BoplArsenal.Tests
{
    /// <summary>Rules of the plug-in that need no host.</summary>
    public class RulesTests
    {
        [Fact]
        public void RandomPoolRoundTripsThroughTheStartRequest()
        {
            var pool = new bool[20];
            pool[2] = pool[10] = pool[19] = true;
            uint hash = RandomPool.CatalogHash(new[] { "NullAbility", "Random", "Possession" });
            byte[] packet = new byte[RandomPool.PacketSize];
            // The encoded pool is copied to RandomPool.Offset inside a full-sized packet and
            // decoded from there back to the same 20 flags.
            RandomPool.Encode(pool, hash).CopyTo(packet, RandomPool.Offset);
            Assert.Equal(pool, RandomPool.Decode(packet, RandomPool.Offset, 20, hash));
            // Bit 10 lives in byte 11, bit 2.
            Assert.Equal(1 << 2, packet[RandomPool.Offset + 11] & (1 << 2));
        }

        [Fact]
        public void RandomPoolRejectsWhatItCannotUse()
        {
            var pool = new bool[5]; pool[3] = true;
            byte[] data = RandomPool.Encode(pool, 7);
            // Decode answers every mismatch with null rather than an exception: another hash,
            // another count, too few bytes after the offset, or no flag set.
            Assert.Null(RandomPool.Decode(data, 0, 5, 8));       // another catalog
            Assert.Null(RandomPool.Decode(data, 0, 6, 7));       // another count
            Assert.Null(RandomPool.Decode(data, 1, 5, 7));       // too short from the offset
            Assert.Null(RandomPool.Decode(RandomPool.Encode(new bool[5], 7), 0, 5, 7)); // nothing enabled
            // Encode throws for a 2-flag or a 256-flag pool, while pools of 5 and 20 are accepted.
            Assert.Throws<ArgumentException>(() => RandomPool.Encode(new bool[2], 7));
            Assert.Throws<ArgumentException>(() => RandomPool.Encode(new bool[256], 7));
        }

        [Fact]
        public void CatalogHashKeepsNamesApart()
        {
            // Names are kept apart within the hash, so moving a character between neighbours or
            // swapping their order gives a different value.
            Assert.NotEqual(RandomPool.CatalogHash(new[] { "ab", "c" }), RandomPool.CatalogHash(new[] { "a", "bc" }));
            Assert.NotEqual(RandomPool.CatalogHash(new[] { "a", "b" }), RandomPool.CatalogHash(new[] { "b", "a" }));
            // An empty catalog still yields this fixed nonzero value.
            Assert.Equal(2166136261u, RandomPool.CatalogHash(new string[0]));
        }

        [Fact]
        public void CandidatesSkipTheExcludedUnlessItIsTheOnlyOne()
        {
            // A null pool counts every index from 2 up; with 5 abilities and 3 excluded, only 2
            // and 4 remain.
            Assert.Equal(new[] { 2, 4 }, RandomPool.Candidates(null, 5, 3));
            var only = new bool[5]; only[3] = true;
            // An excluded ability is kept when it is the only enabled one, and an all-false pool
            // gives no candidates.
            Assert.Equal(new[] { 3 }, RandomPool.Candidates(only, 5, 3));
            Assert.Empty(RandomPool.Candidates(new bool[5], 5, -1));
        }

        [Fact]
        public void IconLayoutFitsRowsAndSquareCells()
        {
            // Rows round up: 18 icons in 3 columns take 6 rows and 19 take 7, and the square cell
            // here works out to 1.375. Zero icons throw.
            IconLayout layout = IconLayout.Fit(18, 3, 10, 10, 1);
            Assert.Equal(6, layout.Rows);
            Assert.Equal(1.375f, layout.Cell, 4);
            Assert.Equal(7, IconLayout.Fit(19, 3, 10, 10, 1).Rows);
            Assert.Throws<ArgumentOutOfRangeException>(() => IconLayout.Fit(0, 3, 10, 10, 1));
            // A page's row spacing is 0.69 of its height over 6 rows, and the entry size is 0.96
            // of the cell divided by the given scale.
            IconLayout page = IconLayout.Page(300, 600, 1.2f);
            Assert.Equal(600 * 0.69f / 6f, page.RowSpacing, 3);
            Assert.Equal(page.Cell * 0.96f / 1.2f, page.EntrySize, 3);
        }

        [Fact]
        public void AbilityPagesTurnKeepingTheCell()
        {
            // The page size is 18, which the turns below show. Forty abilities need 3 pages, and
            // turning from 17 lands on 35, the same cell one page on.
            var pages = new AbilityPages(40);
            Assert.Equal(3, pages.PageCount);
            Assert.Equal(35, pages.ChangePage(17, 1));
            // From 35 a further page would pass the end, so the turn stops at the last ability,
            // 39; turning back from the first page leaves 5 unchanged.
            Assert.Equal(39, pages.ChangePage(35, 1));
            Assert.Equal(5, pages.ChangePage(5, -1));
            Assert.True(pages.Contains(2, 39));
            Assert.False(pages.Contains(2, 40));
            Assert.Throws<ArgumentOutOfRangeException>(() => new AbilityPages(0));
        }

        [Fact]
        public void PortalRayHitsTheNearSideOrStartsInside()
        {
            // A ray from (-3, 0) heading right meets the radius-1 circle at x = -1, a distance of
            // 2. Starting inside gives 0.
            Assert.True(PortalMath.Hit(new Vec2(-3, 0), Vec2.right, Vec2.zero, 1, 10, out Fix distance));
            Assert.Equal((Fix)2L, distance);
            Assert.True(PortalMath.Hit(new Vec2((Fix)0.5m, 0), Vec2.right, Vec2.zero, 1, 10, out distance));
            Assert.Equal(Fix.Zero, distance);
            // Pointing away, passing 2 above the circle, or a reach of 1 short of the distance of
            // 2 all miss.
            Assert.False(PortalMath.Hit(new Vec2(-3, 0), Vec2.left, Vec2.zero, 1, 10, out _));
            Assert.False(PortalMath.Hit(new Vec2(-3, 2), Vec2.right, Vec2.zero, 1, 10, out _));
            Assert.False(PortalMath.Hit(new Vec2(-3, 0), Vec2.right, Vec2.zero, 1, 1, out _));
        }

        [Fact]
        public void PortalExitKeepsTheSideOffsetWithinTheRim()
        {
            // Entering 0.6 off centre, the body leaves the far portal at the same side offset and
            // 0.8 plus Clearance ahead; an offset of 5 is clamped to 0.8.
            Vec2 exit = PortalMath.Exit(new Vec2(0, (Fix)0.6m), Vec2.right, Vec2.zero, new Vec2(10, 0), 1, 0);
            Assert.Equal((Fix)0.6m, exit.y);
            Assert.True(Fix.Abs(exit.x - (10 + (Fix)0.8m + PortalMath.Clearance)) < (Fix)0.0001m);
            Vec2 clamped = PortalMath.Exit(new Vec2(0, 5), Vec2.right, Vec2.zero, new Vec2(10, 0), 1, 0);
            Assert.Equal((Fix)0.8m, clamped.y);
        }

        [Fact]
        public void ExpansionMathRules()
        {
            Assert.Equal((Fix)2.5m, ExpansionMath.SurfaceDistance((Fix)0.875m, (Fix)0.125m, (Fix)10L));
            // A glue weight of 1 turns momentum (4, 0) into (3, 0), and a weight of 0 leaves it
            // unchanged.
            Assert.Equal(new Vec2(3, 0), ExpansionMath.GlueMomentum(new Vec2(4, 0), 1, Vec2.zero, 3));
            Assert.Equal(new Vec2(4, 0), ExpansionMath.GlueMomentum(new Vec2(4, 0), 0, Vec2.zero, 3));
            Assert.Equal(ExpansionMath.GlueSpeed(0), (Fix)18L);
            Assert.Equal(ExpansionMath.GlueSpeed(5), (Fix)62L);
            // With the flag false, 5 clears and 3 does not; with it true, even -9 clears.
            Assert.True(ExpansionMath.ClearsWater(5, 1, 3, false));
            Assert.False(ExpansionMath.ClearsWater(3, 1, 3, false));
            Assert.True(ExpansionMath.ClearsWater(-9, 1, 3, true));
            Assert.Equal((Fix)0.25m, ExpansionMath.FanStrength(Fix.Zero));
        }
    }
}
