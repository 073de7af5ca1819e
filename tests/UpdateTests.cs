/*
 * Drives Document.Update and reads the forwarder's ordered Calls log to pin down the update
 * protocol. The tests cover old-style updates for "gear" objects, wrapper-only refreshes when
 * Update is passed false, stored state that skips unchanged objects, declined updates that run
 * inline first and in the background later, cancellation of that background pass, and a
 * definition's Update under IsAlive and IgnoreUpdate.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace OblaLio.Tests
{
    public class UpdateTests : PartTestBase
    {
        [Fact]
        public void OldStyleUpdatesOncePerUpdateAndSkipsWhenAddInNotLoaded()
        {
            CustomObject.Create(part, "gear");
            // Re-registers the same forwarder, which still yields exactly one OldUpdate.
            CustomObject.Initialize(forwarder);
            doc.Update(true);
            Assert.Equal(new[] { "OldUpdate" }, forwarder.Calls);

            forwarder.Loaded = false;
            doc.Update(true);
            // With the add-in reported unloaded, the second update adds nothing to the log.
            Assert.Single(forwarder.Calls);
        }

        [Fact]
        public void AsyncOutsideWorldUpdateRefreshesWrapperDataOnly()
        {
            CustomObject.Create(part, "async");
            doc.Update(false);
            // For an "async" object, Update(false) logs only the wrapper refresh.
            Assert.Equal(new[] { "UpdateWrapperData" }, forwarder.Calls);
        }

        [Fact]
        public void AcceptedUpdateRecordsStateAndRunsOnlyOnChange()
        {
            forwarder.Accepts = true;
            var custom = CustomObject.Create(part, "async");
            doc.Update(true);
            Assert.NotNull(custom.State);
            doc.Update(true);
            // An accepted update stores State, so a second update with nothing changed calls
            // nothing.
            Assert.Equal(new[] { "Update" }, forwarder.Calls);

            // Changing Fields makes the stored state stale, and one more Update follows.
            custom.Fields = new Dictionary<string, object> { { "teeth", 12 } };
            doc.Update(true);
            Assert.Equal(new[] { "Update", "Update" }, forwarder.Calls);
        }

        /// <summary>
        /// A declined update with no state runs inline; a later change of a determinant alone goes
        /// to the background pass, then Refresh.
        /// </summary>
        [Fact]
        public void DeclinedUpdateRunsInlineThenInTheBackground()
        {
            var determinant = CustomObject.Create(part, "gear");
            var custom = CustomObject.Create(part, "async");
            forwarder.Determinants.Add(determinant);
            doc.Update(true);
            // Expected order: the gear's OldUpdate, then the async object's declined Update, then
            // an inline UpdateAsync because it has no state yet.
            Assert.Equal(new[] { "OldUpdate", "Update", "UpdateAsync inline" }, forwarder.Calls);

            determinant.Fields = new Dictionary<string, object> { { "teeth", 12 } };
            doc.Update(true);
            Assert.True(forwarder.Refreshed.Wait(5000));
            // GetRange(3, 4) skips the three entries from the first pass. The second pass runs
            // UpdateAsync in the background and then Refresh.
            Assert.Equal(new[] { "OldUpdate", "Update", "UpdateAsync background", "Refresh" }, forwarder.Calls.GetRange(3, 4));
            // Once Refresh has fired, the object's stored state matches the context's current
            // update state.
            Assert.True(custom.State.Equals(doc.Context.GetUpdateState(custom), true));
        }

        [Fact]
        public void DocumentChangeCancelsTheBackgroundPass()
        {
            var determinant = CustomObject.Create(part, "gear");
            CustomObject.Create(part, "async");
            forwarder.Determinants.Add(determinant);
            doc.Update(true);
            determinant.Fields = new Dictionary<string, object> { { "teeth", 12 } };
            // Holds the background pass inside UpdateAsync until the test releases it.
            forwarder.Release.Reset();

            doc.Update(true);
            Assert.True(forwarder.Started.Wait(5000));
            // Changes the document while the pass is blocked. After the release, no Refresh should
            // follow within 300 ms, and the token must show cancellation.
            determinant.Fields = null;
            forwarder.Release.Set();

            Assert.False(forwarder.Refreshed.Wait(300));
            Assert.True(forwarder.SawCancel);
        }

        [Fact]
        public void DefinitionUpdateHonoursIgnoreUpdateAndIsAlive()
        {
            var def = (CustomObjectDef)CustomObject.Create(part, "gear").Definition;
            Assert.True(def.Update());

            forwarder.Alive = false;
            // A definition whose add-in is not alive fails to update.
            Assert.False(def.Update());

            def.IgnoreUpdate = true;
            // IgnoreUpdate makes Update succeed even while the add-in is not alive.
            Assert.True(def.Update());
        }
    }
}
