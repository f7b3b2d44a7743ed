/*
 * Exercises party, mail and map sharing by feeding RPCs in through Routed.Receive or a peer's
 * m_rpc.Receive, then reading the recorded Sent lists for what went back out. Pkg builds packages
 * in the exact field order the code under test reads them. Whole copies a sent package so it can
 * be read from its start, and LastTo, LastMail, Ack, Inbox, MapSent and PinOf decode replies field
 * by field. Tests that switch the host to a client with BecomeClient switch back in finally, and
 * Dispose clears the party so no test starts inside another's.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimReforged;
using Xunit;

// Party, mail and the shared map: peers play the other players, or the host plays a client of a
// server peer. Area: x = 8000.
public class PartyMailMapTests : WorldTest
{
    // The panel's tabs and XP need a class.
    public PartyMailMapTests(World world) : base(world, new Vector3(8000f, 0f, 0f), emptyBag: true, playAs: RpgClass.Warrior) { }

    public override void Dispose()
    {
        // Party state is static and would otherwise carry into the next test.
        Party.Clear();
        base.Dispose();
    }

    static ZRoutedRpc Routed => ZRoutedRpc.instance;
    /// <summary>
    /// Per-world files that mail and map sharing store; tests read them to check what was saved.
    /// </summary>
    string Data(string file) => Path.Combine(world.Root, "ValheimReforgedData", file);

    /// <summary>
    /// Each part is written with the ZPackage writer for its runtime type, in order, so the
    /// literal's type matters. For example, Pkg(1, 5L, 0) writes an int, a long and an int. A part
    /// of any other type is skipped without a write.
    /// </summary>
    static ZPackage Pkg(params object[] parts)
    {
        var z = new ZPackage();
        foreach (var o in parts)
            switch (o)
            {
                case string s: z.Write(s); break;
                case long l: z.Write(l); break;
                case int i: z.Write(i); break;
                case bool b: z.Write(b); break;
                case float f: z.Write(f); break;
                case Vector3 v: z.Write(v); break;
                case Mail.Item it: Mail.WriteItemPublic(z, it); break;
            }
        return z;
    }

    /// <summary>
    /// A package already read sits past its data. Copying its bytes gives one that reads from the
    /// first field again.
    /// </summary>
    static ZPackage Whole(ZPackage read) => new ZPackage(read.GetArray());

    /// <summary>
    /// Returns the arguments of the latest routed call with this method to this target, and throws
    /// if there was none.
    /// </summary>
    static object[] LastTo(long target, string method) => Routed.Sent.Last(s => s.Target == target && s.Method == method).Args;

    // What the invited player does: the invite arrives, Accept answers, the inviter's roster follows.
    static void JoinParty(long leader, string roster)
    {
        Party.Clear();
        // The invite names its sender "Leader"; the roster that follows carries the real names.
        Routed.Receive(leader, Party.InviteRpc, "Leader");
        Party.AcceptInvite();
        Routed.Receive(leader, Party.StateRpc, roster);
    }

    [Fact]
    public void LeaderInvitesTakesAcceptanceKicksAndLosesAMember()
    {
        var bjorn = Connect("bjorn", 8001, "Bjorn");
        var astrid = Connect("astrid", 8002, "Astrid");
        Party.Clear();
        Play.OpenTab("ui.tab.party");
        Play.ClickBeside("Bjorn", L.T("party.invite"));
        Assert.Equal("Player", LastTo(8001, Party.InviteRpc)[0]);
        Routed.Receive(8001, Party.AcceptRpc, "Bjorn", 5001L);
        // Roster format: the leader's uid, then one uid:character id:name entry per member. Bjorn,
        // who accepted from uid 8001 with character 5001, is appended as 8001:5001:Bjorn.
        Assert.Equal("1|1:100001:Player|8001:5001:Bjorn", LastTo(8001, Party.StateRpc)[0]);
        // The cap is 2 and the party already has two members, so the third invite is refused
        // locally and nothing at all is sent to 8002.
        Set(Plugin.PartyMaxSize, 2);
        Play.Frames(2);
        Play.ClickBeside("Astrid", L.T("party.invite"));
        Assert.True(Play.Shows(L.F("party.full", 2)));
        Assert.DoesNotContain(Routed.Sent, s => s.Target == 8002);
        Set(Plugin.PartyMaxSize, 5);
        Play.ClickBeside("Astrid", L.T("party.invite"));
        Routed.Receive(8002, Party.AcceptRpc, "Astrid", 5002L);
        Assert.Equal("1|1:100001:Player|8001:5001:Bjorn|8002:5002:Astrid", LastTo(8002, Party.StateRpc)[0]);

        // When a member leaves, the roster without them is sent to those who remain.
        Routed.Receive(8002, Party.LeaveRpc, "");
        Assert.Equal("1|1:100001:Player|8001:5001:Bjorn", LastTo(8001, Party.StateRpc)[0]);
        Play.Frames(2);
        Play.ClickBeside("Bjorn", L.T("party.kick"));
        // Kicking the only other member sends Bjorn an empty roster, and the host is then no
        // longer in a party.
        Assert.Equal("", LastTo(8001, Party.StateRpc)[0]);
        Assert.False(Party.InParty);
    }

    [Fact]
    public void InvitedPlayerAcceptsFromTheTabTakesOnlyTheInvitersRosterAndLeaves()
    {
        Party.Clear();
        Routed.Receive(8003, Party.InviteRpc, "Sigrid");
        Assert.Contains(L.F("party.invited", "Sigrid"), Me.Messages);
        Play.OpenTab("ui.tab.party");
        Assert.True(Play.Shows(L.F("party.invite_from", "Sigrid")));
        Play.Click(L.T("party.accept"));
        Assert.Equal(new object[] { "Player", 100001L }, LastTo(8003, Party.AcceptRpc));
        // The roster lists this player but comes from 8004, not the inviter, so it is ignored.
        Routed.Receive(8004, Party.StateRpc, "8004|8004:9:Eve|1:100001:Player");
        Assert.False(Party.InParty);
        // From the inviter the roster is taken: leader 8003 and two members.
        Routed.Receive(8003, Party.StateRpc, "8003|8003:7003:Sigrid|1:100001:Player");
        Assert.Equal((8003L, 2), (Party.Leader, Party.Members.Count));
        Play.Frames(2);
        Play.Click(L.T("party.leave"));
        Assert.Equal("", LastTo(8003, Party.LeaveRpc)[0]);
        Assert.False(Party.InParty);
    }

    [Fact]
    public void MemberMissingFor45SecondsIsDroppedAndTheLowestUidLeads()
    {
        var here = Connect("here", 8006, "Here");
        JoinParty(8005, "8005|8005:1:Gone|8006:2:Here|1:100001:Player");
        // Half-second frames. Of the three members, only 8005 has no connected peer. At 30 s all
        // three remain. By 60 s it has been silent past 45 s and is dropped, and of the uids left
        // (8006 and 1) the lowest, 1, becomes leader.
        FrameLoop.DeltaTime = 0.5f;
        FrameLoop.Run(30f);
        Assert.Equal((8005L, 3), (Party.Leader, Party.Members.Count));
        FrameLoop.Run(30f);
        Assert.Equal(new long[] { 8006, 1 }, Party.Members.Select(m => m.Uid));
        Assert.Equal(1, Party.Leader);
    }

    [Fact]
    public void MembersSendHealthEveryHalfSecondTheHudShowsThemAndKillXpIsSharedInRange()
    {
        var d = Plugin.Data;
        // Saved so the finally block gives the shared world player back its XP and level.
        long oldXp = d.Xp;
        int oldLevel = d.Level;
        try
        {
            Me.SetHealth(17f);
            d.Xp = 0; d.Level = 1;
            Party.Clear();
            FrameLoop.Run(0.5f);   // no stats pending from an earlier party
            JoinParty(8007, "8007|8007:7007:Bjorn|1:100001:Player");
            int before = Routed.Sent.Count;
            // Just under a second of frames holds exactly two half-second stat sends.
            FrameLoop.Run(0.99f);
            var stats = Routed.Sent.Skip(before).Where(s => s.Method == Party.StatRpc).ToList();
            Assert.Equal(2, stats.Count);
            var z = (ZPackage)stats[1].Args[0];
            // A stat package begins with current health, then max health.
            Assert.Equal((8007L, 17f, Me.GetMaxHealth()), (stats[1].Target, z.ReadSingle(), z.ReadSingle()));
            // Bjorn's package: the first two floats are shown as 40/80, and his position at x =
            // 8030 is shown as 30 m from the player at x = 8000.
            Routed.Receive(8007, Party.StatRpc, Pkg(40f, 80f, 20f, 50f, new Vector3(8030, 0, 0)));
            Play.Frames(1);
            Assert.True(Play.Shows("40/80") && Play.Shows("30 m"));

            // A 60 XP kill arrives from the server (sender 0). This player ends up with 30 in a
            // party of two, and the same amount, kind and place are forwarded to the other member.
            Routed.Receive(0, "VR_KillXp2", Pkg(60f, false, new Vector3(8001, 0, 0), "Boar"));
            Assert.Equal(30, d.Xp);
            Assert.Equal(new object[] { 60f, false, new Vector3(8001, 0, 0) }, LastTo(8007, Party.XpRpc));
            Set(Plugin.PartyXpShare, 0.5f);
            // With the share set to 0.5, Bjorn's 80 XP kill 50 m away adds 20, taking XP from 30
            // to 50.
            Routed.Receive(8007, Party.XpRpc, 80f, false, new Vector3(8050, 0, 0));
            Assert.Equal(50, d.Xp);
            Routed.Receive(8007, Party.XpRpc, 80f, false, new Vector3(8101, 0, 0));   // out of range
            Routed.Receive(8009, Party.XpRpc, 80f, false, new Vector3(8000, 0, 0));   // not a member
            Assert.Equal(50, d.Xp);
        }
        finally
        {
            // The world player is shared between tests, so its health and progress are restored.
            Me.SetHealth(Me.GetMaxHealth());
            d.Xp = oldXp; d.Level = oldLevel;
        }
    }

    // ---- Mail: the host is the server; peers are the other players' clients ----

    static ZPackage MailReq(string op, long pid, params object[] rest) => Pkg(new object[] { op, pid }.Concat(rest).ToArray());

    /// <summary>
    /// Send fields in the order they are read: recipient id, recipient name, text, item count, then
    /// each item.
    /// </summary>
    static object[] Letter(long to, string text, params (string Prefab, int Stack)[] items) =>
        new object[] { to, "To", text, items.Length }.Concat(items.Select(i => new Mail.Item { Prefab = i.Prefab, Stack = i.Stack })).ToArray();

    /// <summary>
    /// The latest mail package sent to this peer, copied so it reads from the op.
    /// </summary>
    static ZPackage LastMail(ZNetPeer peer) => Whole((ZPackage)peer.m_rpc.Sent.Last(s => s.Method == Mail.Rpc).Args[0]);

    static string Ack(ZNetPeer peer)
    {
        var z = LastMail(peer);
        Assert.Equal("ack", z.ReadString());
        z.ReadString();
        // An ack carries the op it answers, a success flag, and on failure an error key. This
        // returns "ok" or that key.
        return z.ReadBool() ? "ok" : z.ReadString();
    }

    static (long Id, string From, string Text, string Items)[] Inbox(ZNetPeer peer)
    {
        var z = LastMail(peer);
        Assert.Equal("inbox", z.ReadString());
        // The reply is a count, then per letter: id, three more longs, sender name, another
        // string, text, and an item count with its items. The unused fields are read past. Items
        // are flattened as prefab then stack, for example Feathersx7.
        var list = new (long, string, string, string)[z.ReadInt()];
        for (int i = 0; i < list.Length; i++)
        {
            long id = z.ReadLong(); z.ReadLong(); z.ReadLong(); z.ReadLong();
            string from = z.ReadString(); z.ReadString(); string text = z.ReadString();
            var items = Enumerable.Range(0, z.ReadInt()).Select(_ => Mail.ReadItemPublic(z)).Select(it => it.Prefab + "x" + it.Stack);
            list[i] = (id, from, text, string.Join(",", items));
        }
        return list;
    }

    [Fact]
    public void LetterFromTheTabIsStoredNotifiedAndClaimedOnlyByItsRecipient()
    {
        var bjorn = Connect("bjorn-host", 8011, "Bjorn");
        var eve = Connect("eve-host", 8012, "Eve");
        JoinParty(8011, "8011|8011:5011:Bjorn|1:100001:Player");
        bjorn.m_rpc.Receive(Mail.Rpc, MailReq("list", 5011));
        Give("Feathers", 7);
        Play.OpenTab("ui.tab.mail");
        Play.Click(GUI.Drawn.First(d => d.Name == "vr_mailtext").ScreenRect.center);
        Input.TypeText("Hi Bjorn");
        // Clicking the bag entry adds the whole stack to the letter.
        Play.Click("Feathers  x7");
        Play.Click(L.T("mail.send"));
        // The feathers leave the bag when the letter is sent. Because the host is the server here,
        // the store is written to disk at once.
        Assert.Equal(0, Inv.CountItems("$item_feathers"));
        Assert.True(File.Exists(Data("mail_World.dat")));
        var note = LastMail(bjorn);
        Assert.Equal(("notify", "Player"), (note.ReadString(), note.ReadString()));

        bjorn.m_rpc.Receive(Mail.Rpc, MailReq("list", 5011));
        var letter = Assert.Single(Inbox(bjorn));
        Assert.Equal(("Player", "Hi Bjorn", "Feathersx7"), (letter.From, letter.Text, letter.Items));
        // Eve claims as her own character, which is not the recipient, so the letter is not found
        // for her.
        eve.m_rpc.Receive(Mail.Rpc, MailReq("claim", 5012, letter.Id));
        Assert.Equal("mail.err.missing", Ack(eve));
        eve.m_rpc.Receive(Mail.Rpc, MailReq("claim", 5011, letter.Id));   // another account's character
        Assert.Equal("mail.err.recipient", Ack(eve));
        bjorn.m_rpc.Receive(Mail.Rpc, MailReq("claim", 5011, letter.Id));
        Assert.Equal("claimdata", LastMail(bjorn).ReadString());
        // The confirm names the letter, and the letter then leaves Bjorn's inbox.
        bjorn.m_rpc.Receive(Mail.Rpc, MailReq("confirm", 5011, letter.Id, 1, 0));
        Assert.Empty(Inbox(bjorn));
    }

    [Fact]
    public void ServerRefusesBadLettersAndCutsTheTextTo160()
    {
        var eve = Connect("eve2-host", 8021, "Eve");
        string Send(object[] letter)
        {
            eve.m_rpc.Receive(Mail.Rpc, MailReq("send", 5021, letter));
            return Ack(eve);
        }
        // Recipient id 0 is refused.
        Assert.Equal("mail.err.recipient", Send(Letter(0, "hi")));
        // A letter to the sender's own character, 5021, is refused as well.
        Assert.Equal("mail.err.recipient", Send(Letter(5021, "hi")));
        // Six items are over the limit.
        Assert.Equal("mail.err.items", Send(Letter(5022, "hi", Enumerable.Repeat(("Wood", 1), 6).ToArray())));
        // So is an item prefab that does not exist.
        Assert.Equal("mail.err.items", Send(Letter(5022, "hi", ("NoSuchItem", 1))));
        // Text of only whitespace counts as empty.
        Assert.Equal("mail.err.empty", Send(Letter(5022, "   ")));
        // 200 characters are accepted, but the stored text is cut to 160, as the last check shows.
        Assert.Equal("ok", Send(Letter(5022, new string('a', 200))));
        Set(Plugin.MailMaxPerPlayer, 1);
        // With the cap at 1 and one letter already waiting for 5022, a second letter is refused.
        Assert.Equal("mail.err.full", Send(Letter(5022, "again")));
        eve.m_rpc.Receive(Mail.Rpc, MailReq("list", 5022));
        Assert.Equal(160, Assert.Single(Inbox(eve)).Text.Length);
    }

    [Fact]
    public void RefusedLetterGivesTheItemsBackToTheSender()
    {
        var server = ZNet.instance.BecomeClient();
        try
        {
            JoinParty(8031, "8031|8031:5031:Bjorn|1:100001:Player");
            Give("Feathers", 4);
            Play.OpenTab("ui.tab.mail");
            Play.Click("Feathers  x4");
            Play.Click(L.T("mail.send"));
            Assert.Equal(0, Inv.CountItems("$item_feathers"));
            var sent = (ZPackage)server.m_rpc.Sent.Last(s => s.Method == Mail.Rpc).Args[0];
            // The request as the client writes it: op, own character id, recipient id and name,
            // empty text, and one item.
            Assert.Equal(("send", 100001L, 5031L, "Bjorn", "", 1), (sent.ReadString(), sent.ReadLong(), sent.ReadLong(), sent.ReadString(), sent.ReadString(), sent.ReadInt()));
            Assert.Equal(4, Mail.ReadItemPublic(sent).Stack);

            server.m_rpc.Receive(Mail.Rpc, Pkg("ack", "send", false, "mail.err.full"));
            // The refusal puts the four feathers back in the bag, and the error key's text is
            // shown on the next frame.
            Assert.Equal(4, Inv.CountItems("$item_feathers"));
            Play.Frames(1);
            Assert.True(Play.Shows(L.T("mail.err.full")));
        }
        finally { ZNet.instance.BecomeServer(); }
    }

    [Fact]
    public void ClaimTakesWhatFitsKeepsTheRestAcrossAServerRestart()
    {
        var ragna = Connect("ragna-host", 8041, "Ragna");
        // All but one empty slot are filled with clubs, so only one of the two knives can fit on
        // claim.
        var filler = Enumerable.Range(0, Inv.GetEmptySlots() - 1).Select(_ => Give("Club", 1)).ToList();
        // A letter to the host's own character, 100001, which announces itself with a message
        // naming Ragna.
        ragna.m_rpc.Receive(Mail.Rpc, MailReq("send", 5041, Letter(100001, "Knives", ("KnifeFlint", 1), ("KnifeFlint", 1))));
        Assert.Contains(L.F("mail.new", "Ragna"), Me.Messages);
        Play.OpenTab("ui.tab.mail");
        Play.Click(L.F("mail.from", "Ragna"));
        Play.Click(L.T("mail.claim"));
        Assert.Equal(1, Inv.CountItems("$item_knife_flint"));
        Assert.Contains(L.F("mail.claimed_partial", 1, 1), Me.Messages);
        // The knife that did not fit stays in the letter.
        Assert.Single(Mail.Inbox.Single(m => m.FromName == "Ragna").Items);

        // a restarted server loads its store from the file again; the rest is claimed later
        filler.ForEach(i => Inv.RemoveItem(i));
        // Clearing the private loaded flag and the in-memory inbox makes the next request read the
        // file again, as a fresh server start would.
        Traverse.Create(typeof(Mail)).Field("loaded").SetValue(false);
        Mail.Inbox.Clear();
        Play.Click(L.T("mail.refresh"));
        Assert.Single(Mail.Inbox.Single(m => m.FromName == "Ragna").Items);
        Play.Click(L.T("mail.claim"));
        Assert.Equal(2, Inv.CountItems("$item_knife_flint"));
        Assert.DoesNotContain(Mail.Inbox, m => m.FromName == "Ragna");

        // a mailbox file of another version is kept aside before the next save replaces it
        var old = Pkg(1, 5L, 0);
        File.WriteAllBytes(Data("mail_World.dat"), old.GetArray());
        Traverse.Create(typeof(Mail)).Field("loaded").SetValue(false);
        // This list request triggers the reload. The file that could not be read is first copied
        // byte for byte to the .bad file.
        ragna.m_rpc.Receive(Mail.Rpc, MailReq("list", 5041));
        Assert.Equal(old.GetArray(), File.ReadAllBytes(Data("mail_World.dat.bad")));

        // as a client, a second click before the server's answer takes the letter once
        var server = ZNet.instance.BecomeClient();
        try
        {
            var knife = new Mail.Item { Prefab = "KnifeFlint" };
            // Letter fields in the order the client reads them. The same array is sent back as the
            // claimdata reply.
            object[] letter = { 77L, 5041L, 100001L, 0L, "Ragna", "Player", "Knife", 1, knife };
            server.m_rpc.Receive(Mail.Rpc, Pkg(new object[] { "inbox", 1 }.Concat(letter).ToArray()));
            Play.Frames(1);
            Play.Click(L.F("mail.from", "Ragna"));
            Play.Click(L.T("mail.claim"));
            Play.Click(L.T("mail.claim"));
            // Two clicks, then two claimdata answers, yet only one knife is added: 2 from before
            // plus 1 makes 3.
            for (int i = 0; i < 2; i++) server.m_rpc.Receive(Mail.Rpc, Pkg(new object[] { "claimdata" }.Concat(letter).ToArray()));
            Assert.Equal(3, Inv.CountItems("$item_knife_flint"));
        }
        finally { ZNet.instance.BecomeServer(); }
    }

    [Fact]
    public void CompanionDeliveryLandsInTheOwnersBoxWoodAndOreOnly()
    {
        Mail.SendFromCompanion("Helper", "Logs", "Wood", 120);
        var letter = Mail.Inbox.Single(m => m.FromName == "Helper");
        Assert.Equal((100001L, "Logs"), (letter.ToPid, letter.Text));
        // 120 wood are split into stacks: 50, 50 and 20.
        Assert.Equal(new[] { "Wood50", "Wood50", "Wood20" }, letter.Items.Select(i => i.Prefab + i.Stack));
        // anything else is refused and comes back to the player
        Mail.SendFromCompanion("Helper", "Bars", "Bronze", 3);
        Assert.Equal(3, Inv.CountItems("$item_bronze"));
        Play.OpenTab("ui.tab.mail");
        Play.Click(L.F("mail.from", "Helper"));
        Play.Click(L.T("mail.claim"));
        // The claim hands over all 120 wood.
        Assert.Equal(120, Inv.CountItems("$item_wood"));
        Assert.DoesNotContain(Mail.Inbox, m => m.FromName == "Helper");
    }

    // ---- Shared map, pins and portals ----

    static BitArray Explored => Traverse.Create(Minimap.instance).Field("m_explored").GetValue<BitArray>();

    static List<Minimap.PinData> Pins => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();

    // The map packets a peer was sent with the given op, each read past the op.
    static ZPackage[] MapSent(ZNetPeer peer, string op) => peer.m_rpc.Sent.Where(s => s.Method == MapShare.Rpc)
        .Select(s => Whole((ZPackage)s.Args[0])).Where(z => z.ReadString() == op).ToArray();

    /// <summary>
    /// True when the three cells the sharing test sets are all explored.
    /// </summary>
    static bool Marked(BitArray bits) => new[] { 10, 5000, 60000 }.All(i => bits[i]);

    [Fact]
    public void ExploredCellsGoUpEvery15sAreStoredRelayedAndSentToAJoiner()
    {
        // A copy, so the finally block can restore the player's real explored map.
        var saved = new BitArray(Explored);
        var server = ZNet.instance.BecomeClient();
        ZNetPeer a = null, b = null, c = null;
        try
        {
            MapShare.Reset();
            Explored.SetAll(false);
            Explored[10] = Explored[5000] = Explored[60000] = true;
            Play.Frames(1);
            // On the first client frame there is one hello and one cells packet, which counts the
            // 3 set cells.
            Assert.Equal(256, Assert.Single(MapSent(server, "hello")).ReadInt());
            Assert.Equal(3, Assert.Single(MapSent(server, "cells")).ReadInt());
            Explored[70] = true;
            FrameLoop.Run(14f);
            // At 14 s the newly set cell has not been sent yet.
            Assert.Single(MapSent(server, "cells"));
            FrameLoop.Run(1.1f);
            // After 15.1 s a second cells packet carries just that one cell.
            Assert.Equal(1, MapSent(server, "cells")[1].ReadInt());

            // Now the host acts as server: A's hello and cells are taken in, relayed to B with the
            // same 3 cells, and merged into the host's own map.
            ZNet.instance.BecomeServer();
            Explored.SetAll(false);
            a = Connect("map-a", 8051, "A");
            b = Connect("map-b", 8052, "B");
            a.m_rpc.Receive(MapShare.Rpc, Whole(MapSent(server, "hello")[0]));
            a.m_rpc.Receive(MapShare.Rpc, Whole(MapSent(server, "cells")[0]));
            Assert.Equal(3, Assert.Single(MapSent(b, "cells")).ReadInt());
            Assert.True(Marked(Explored));
            FrameLoop.DeltaTime = 0.5f;
            // 61 s of half-second frames lets the store be written to map_World.dat, which is read
            // here as a gzip of the explored bits.
            FrameLoop.Run(61f);
            var file = new MemoryStream();
            using (var gz = new GZipStream(File.OpenRead(Data("map_World.dat")), CompressionMode.Decompress)) gz.CopyTo(file);
            Assert.True(Marked(new BitArray(file.ToArray())));

            c = Connect("map-c", 8053, "C");
            c.m_rpc.Receive(MapShare.Rpc, Whole(MapSent(server, "hello")[0]));
            // Joiner C's hello is answered with one pins packet, one portals packet and the stored
            // cells.
            Assert.Equal((1, 1), (MapSent(c, "pins").Length, MapSent(c, "portals").Length));
            var all = Whole(Assert.Single(MapSent(c, "cells")));
            Explored.SetAll(false);
            // C's cells package, replayed to a client whose map was cleared, brings the three
            // marks back.
            ZNet.instance.BecomeClient().m_rpc.Receive(MapShare.Rpc, all);
            Assert.True(Marked(Explored));
        }
        finally
        {
            ZNet.instance.BecomeServer();
            Explored.SetAll(false);
            // Clearing and then OR-ing with the copy leaves exactly the saved bits.
            Explored.Or(saved);
        }
    }

    static (long Id, string Name) PinOf(ZPackage z)
    {
        long id = z.ReadLong();
        // Skips the long after the id, then the type and the position, and returns the id with the
        // name.
        z.ReadLong(); z.ReadInt(); z.ReadVector3();
        return (id, z.ReadString());
    }

    /// <summary>
    /// A client's pin add: type 2, at x = 8000 and the given z, not checked.
    /// </summary>
    static ZPackage NewPin(float z, string name) => Pkg("pinadd", 2, new Vector3(8000, 0, z), name, false);

    [Fact]
    public void SavedIconPinsGoToTheServerAndOnToEveryOtherPlayer()
    {
        var server = ZNet.instance.BecomeClient();
        ZNetPeer a = null, b = null;
        var map = Minimap.instance;
        try
        {
            MapShare.Reset();
            Play.Frames(1);
            var ore = map.AddPin(new Vector3(8000, 0, 100), Minimap.PinType.Icon1, "Ore", true, false);
            map.AddPin(new Vector3(8000, 0, 110), Minimap.PinType.Death, "Died", true, false);
            map.AddPin(new Vector3(8000, 0, 120), Minimap.PinType.Icon2, "Unsaved", false, false);
            // Of the three pins, only the saved icon pin is sent; the death pin and the unsaved
            // one stay local.
            FrameLoop.Run(3.5f);
            var add = Assert.Single(MapSent(server, "pinadd"));
            Assert.Equal((1, new Vector3(8000, 0, 100), "Ore"), (add.ReadInt(), add.ReadVector3(), add.ReadString()));
            // The server's echo gives the pin id 77, which the update and remove messages that
            // follow use.
            server.m_rpc.Receive(MapShare.Rpc, Pkg("pinadd", 77L, 0L, 1, new Vector3(8000, 0, 100), "Ore", false));
            ore.m_name = "Copper";
            FrameLoop.Run(3.5f);
            var update = Assert.Single(MapSent(server, "pinupdate"));
            Assert.Equal((77L, "Copper"), (update.ReadLong(), update.ReadString()));
            map.RemovePin(ore);
            FrameLoop.Run(3.5f);
            Assert.Equal(77, Assert.Single(MapSent(server, "pinremove")).ReadLong());
            server.m_rpc.Receive(MapShare.Rpc, Pkg("pinadd", 78L, 0L, 3, new Vector3(8000, 0, 130), "Camp", false));
            // Type 3 from the server becomes an Icon3 pin on the local map.
            Assert.Single(Pins, p => p.m_name == "Camp" && p.m_type == Minimap.PinType.Icon3);

            // Test pins are cleared before the host turns server, so the pin checks below see only
            // new ones.
            Pins.RemoveAll(p => p.m_pos.x == 8000);
            ZNet.instance.BecomeServer();
            a = Connect("pin-a", 8061, "A");
            b = Connect("pin-b", 8062, "B");
            a.m_rpc.Receive(MapShare.Rpc, NewPin(200, "Den"));
            int toA = MapSent(a, "pinadd").Length;
            long id = MapSent(a, "pinadd").Last().ReadLong();
            Assert.Equal((id, "Den"), PinOf(Assert.Single(MapSent(b, "pinadd"))));
            var mine = Assert.Single(Pins, p => p.m_name == "Den");
            // the same spot again: the pin already shared comes back, nothing new is made
            b.m_rpc.Receive(MapShare.Rpc, NewPin(200.5f, "Den2"));
            Assert.Equal((id, "Den"), PinOf(MapSent(b, "pinadd")[1]));
            // A is sent nothing new for B's duplicate.
            Assert.Equal(toA, MapSent(a, "pinadd").Length);

            a.m_rpc.Receive(MapShare.Rpc, Pkg("pinupdate", id, "Wolves", true));
            Assert.Single(MapSent(b, "pinupdate"));
            // The update is relayed to B and applied to the host's own pin.
            Assert.Equal(("Wolves", true), (mine.m_name, mine.m_checked));
            FrameLoop.DeltaTime = 0.5f;
            // 31 s lets pins_World.dat be written. The file holds a long, a count, then each pin's
            // six fields.
            FrameLoop.Run(31f);
            var file = new ZPackage(File.ReadAllBytes(Data("pins_World.dat")));
            file.ReadLong();
            var stored = Enumerable.Range(0, file.ReadInt()).Select(_ => (file.ReadLong(), file.ReadLong(), file.ReadInt(), file.ReadVector3(), file.ReadString(), file.ReadBool()));
            Assert.Contains((id, 0L, 2, new Vector3(8000, 0, 200), "Wolves", true), stored.ToList());

            a.m_rpc.Receive(MapShare.Rpc, Pkg("pinremove", id));
            Assert.Equal(id, Assert.Single(MapSent(b, "pinremove")).ReadLong());
            // The removal is relayed to B and the pin leaves the host's map.
            Assert.DoesNotContain(mine, Pins);
        }
        finally
        {
            ZNet.instance.BecomeServer();
            Pins.RemoveAll(p => p.m_pos.x == 8000);
        }
    }

    [Fact]
    public void PortalsReachEveryMapAndAClickOnOneTeleportsInFrontOfIt()
    {
        var a = Connect("portal-a", 8071, "A");
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(8000, 0, 300), "portal_wood".GetStableHashCode());
        var map = Minimap.instance;
        try
        {
            zdo.SetRotation(Quaternion.Euler(0, 90, 0));
            zdo.Set("tag", "Home");
            // 4.1 s of frames lets the portal, with its tag, reach peers in a portals packet and
            // appear on the host's map as an Icon3 pin.
            FrameLoop.Run(4.1f);
            var sent = MapSent(a, "portals").Last();
            var portals = Enumerable.Range(0, sent.ReadInt()).Select(_ => (sent.ReadVector3(), sent.ReadQuaternion(), sent.ReadString()));
            Assert.Contains((new Vector3(8000, 0, 300), Quaternion.Euler(0, 90, 0), "Home"), portals.ToList());
            var pin = Assert.Single(Pins, p => p.m_name == "Home");
            Assert.Equal((new Vector3(8000, 0, 300), Minimap.PinType.Icon3), (pin.m_pos, pin.m_type));

            map.m_mapOpen = true;
            map.m_mapCenter = new Vector3(8003, 0, 300);
            // The map is open and centred 3 m east of the portal, so a click at the screen centre
            // picks it.
            Play.Click(new Vector2(Screen.width / 2f, Screen.height / 2f));
            FrameLoop.Run(2.1f);
            // After 2.1 s the player stands 2 m in front of the portal, 0.5 m up. Yaw 90° turns
            // forward from +z to +x, so 8000 + 2 gives 8002.
            Assert.True(Vector3.Distance(new Vector3(8002, 0.5f, 300), Me.transform.position) < 0.01f);
            Assert.False(pin.m_checked);   // the map's own click did not run

            ZDOMan.instance.DestroyZDO(zdo);
            // Once the portal object is gone, the next 4.1 s drop its pin.
            FrameLoop.Run(4.1f);
            Assert.DoesNotContain(pin, Pins);
        }
        finally
        {
            map.m_mapOpen = false;
            map.m_mapCenter = Vector3.zero;
            // The portal may already have been destroyed above, so it is destroyed again only if
            // still valid.
            if (zdo.IsValid()) ZDOMan.instance.DestroyZDO(zdo);
        }
    }
}
