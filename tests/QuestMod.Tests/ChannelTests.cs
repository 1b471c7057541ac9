/*
 * Tests for QuestChannelServer.Handle, fed requests that QuestFrames writes into a game ZPackage.
 * One test opens the giver's dialog, accepts a quest and reads the quest back from the state frame
 * in the answer. The other gives the refusal status for a wrong protocol, an exhausted budget and
 * a frame that can't be read.
 */
using QuestMod.Quests.Server;
using Xunit;

namespace QuestMod.Tests
{
    public class ChannelTests
    {
        internal static ZPackage Request(QuestRequest kind, string id, int arg = 0)
        {
            var pkg = new ZPackage();
            QuestFrames.WriteRequest(new ZPackageWire(pkg), kind, id, arg);
            // Writing leaves the package's position at its end, so it is rewound for Handle to
            // read the request from the start.
            pkg.SetPos(0);
            return pkg;
        }

        static string Journal(RequestResult result)
        {
            var pkg = new ZPackage();
            result.Frames[0](new ZPackageWire(pkg));
            pkg.SetPos(0);
            // The answer's first frame opens with byte 2 and the State tag, then a bool that is
            // skipped. The journal text comes after them.
            Assert.Equal(2, pkg.ReadByte());
            Assert.Equal((byte)ServerFrame.State, pkg.ReadByte());
            pkg.ReadBool();
            return pkg.ReadString();
        }

        [Fact]
        public void A_request_through_the_game_package_is_applied_and_answered_with_the_state_frame()
        {
            var channel = new QuestChannelServer(() => 0);
            var book = new TestQuestBook(() => 0);
            // The giver's dialog is opened for "p1" on the same channel and book before the quest
            // is accepted.
            var open = Request(QuestRequest.OpenDialog, TestQuestBook.GiverId);
            Assert.True(channel.Handle(book, "p1", new ZPackageWire(open), open.Size()).Accepted);
            var pkg = Request(QuestRequest.Accept, "test_gather");

            var result = channel.Handle(book, "p1", new ZPackageWire(pkg), pkg.Size());

            Assert.Equal(RequestStatus.Handled, result.Status);
            Assert.True(result.Accepted);
            Assert.Contains("test_gather", Journal(result));
        }

        [Fact]
        public void Wrong_protocol_over_budget_and_unreadable_frames_are_refused()
        {
            // With a budget of one, p1's first request (the wrong-protocol one) spends it, so its
            // Refresh is refused as OverBudget.
            var channel = new QuestChannelServer(() => 0, budgetMax: 1);
            var book = new TestQuestBook(() => 0);
            var wrong = new ZPackage(new byte[] { 1, 0 });
            Assert.Equal(RequestStatus.WrongProtocol, channel.Handle(book, "p1", new ZPackageWire(wrong), wrong.Size()).Status);
            var pkg = Request(QuestRequest.Refresh, "");
            Assert.Equal(RequestStatus.OverBudget, channel.Handle(book, "p1", new ZPackageWire(pkg), pkg.Size()).Status);
            var cut = new ZPackage(new byte[] { 2, 4, 9 });
            // This goes under another player with counted: false, so the budget has no say.
            // Unreadable comes from the frame alone.
            Assert.Equal(RequestStatus.Unreadable, channel.Handle(book, "p2", new ZPackageWire(cut), cut.Size(), counted: false).Status);
        }
    }
}
