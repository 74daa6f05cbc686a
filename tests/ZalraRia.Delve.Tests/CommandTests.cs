/*
 * Checks the text command layer, covering how a typed word becomes a verb with kinds or a surface
 * scope. It also checks that the help text lists every accepted word. It checks how a regenerate
 * verdict becomes a mode and a reply. Parse returns null for text without the command prefix and
 * falls back to the Help verb for an unknown suffix.
 */
using ZalraRia.Delve.Commands;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Surface;

namespace ZalraRia.Delve.Tests;

public class CommandTests
{
    /// <summary>
    /// Each regen word names its kinds in order. The mixed-case word with a trailing space still
    /// parses to Ice, so case and outer spaces are ignored. The spawners word yields two kinds.
    /// </summary>
    [Theory]
    [InlineData("delve-regen-chests", DelveKind.Chests)]
    [InlineData("delve-regen-mudpiles", DelveKind.MudPiles)]
    [InlineData("delve-regen-crystals", DelveKind.FrostCaveCrystals)]
    [InlineData("delve-regen-blackcores", DelveKind.BlackCores)]
    [InlineData("delve-regen-morkhalla", DelveKind.Morkhalla)]
    [InlineData("delve-regen-hole", DelveKind.Hole)]
    [InlineData("delve-regen-queen", DelveKind.Queen)]
    [InlineData("delve-regen-kall", DelveKind.Kall)]
    [InlineData("delve-regen-armor", DelveKind.AncientArmor)]
    [InlineData("delve-regen-obsidian", DelveKind.Obsidian)]
    [InlineData("delve-regen-flametal", DelveKind.Flametal)]
    [InlineData("DELVE-Regen-Ice ", DelveKind.Ice)]
    [InlineData("delve-regen-fullreset", DelveKind.FullReset)]
    [InlineData("delve-regen-spawners", DelveKind.CampSpawners, DelveKind.DungeonSpawners)]
    public void EachRegenWordAsksForItsKinds(string word, params DelveKind[] kinds)
    {
        var command = DelveCommands.Parse(word)!;
        Assert.Equal(CommandVerb.Regenerate, command.Verb);
        Assert.Equal(kinds, command.Kinds);
    }

    /// <summary>
    /// An unknown regen suffix such as gold gives Help rather than null.
    /// </summary>
    [Theory]
    [InlineData("delve-status", CommandVerb.Status, SurfaceScope.All)]
    [InlineData("delve-surface", CommandVerb.Surface, SurfaceScope.All)]
    [InlineData("delve-surface-resources", CommandVerb.Surface, SurfaceScope.Resources)]
    [InlineData("delve-surface-nature", CommandVerb.Surface, SurfaceScope.Nature)]
    [InlineData("delve-regen-gold", CommandVerb.Help, SurfaceScope.All)]
    public void OtherWordsParseToTheirVerb(string word, CommandVerb verb, SurfaceScope scope)
    {
        var command = DelveCommands.Parse(word)!;
        Assert.Equal((verb, scope), (command.Verb, command.Scope));
    }

    [Fact]
    public void BareRegenCoversEveryKind()
    {
        var command = DelveCommands.Parse("delve-regen")!;
        // A bare regen word yields every enum value in declaration order.
        Assert.Equal(Enum.GetValues<DelveKind>(), command.Kinds);
        Assert.Contains("every kind", DelveCommands.Reply(RegenerateVerdict.Allowed, command.Kinds));
    }

    [Theory]
    [InlineData("Player1")]
    [InlineData(null)]
    public void AWordWithoutThePrefixIsNoCommand(string? word) => Assert.Null(DelveCommands.Parse(word!));

    [Fact]
    public void HelpListsEveryWordTheParserTakes()
    {
        var help = string.Join("\n", DelveCommands.Help());
        // Every key of KindWords, with its prefix, plus three fixed words must appear in the help
        // and must parse to a real verb. The bare delve-surface word is not among them.
        foreach (var word in DelveCommands.KindWords.Keys.Select(k => "delve-regen-" + k)
                     .Concat(new[] { "delve-status", "delve-surface-resources", "delve-surface-nature" }))
        {
            Assert.Contains(word, help);
            Assert.NotEqual(CommandVerb.Help, DelveCommands.Parse(word)!.Verb);
        }
    }

    [Theory]
    [InlineData(RegenerateVerdict.Allowed, RegenerateMode.SkipDelay, "without waiting")]
    [InlineData(RegenerateVerdict.NotAdmin, RegenerateMode.Refused, "only an admin")]
    [InlineData(RegenerateVerdict.CheatOff, RegenerateMode.EvaluateNow, "usual delays")]
    [InlineData(RegenerateVerdict.CheatLocked, RegenerateMode.EvaluateNow, "Mischief")]
    public void TheVerdictSetsModeAndReply(RegenerateVerdict verdict, RegenerateMode mode, string reply)
    {
        // A non-admin is refused. Both cheat verdicts still evaluate now under the usual delays
        // and differ only in their reply.
        Assert.Equal(mode, DelveCommands.Mode(verdict));
        var text = DelveCommands.Reply(verdict, new[] { DelveKind.Chests });
        Assert.Contains(reply, text);
    }
}
