/*
 * Checks the script parser on short inline scripts by reducing its output to strings. Kinds lists
 * the instruction types, Dnf and Atom print conditions, and Say reads a line's text by program
 * counter. The tests pin the jump targets carried by If, IfExpr and Else instructions, how set
 * values are typed, and how menus read captions, preludes, targets and conditions. They also pin
 * the exact first line of each parse error. The last three theories call NovelAutoPath's static
 * resolvers directly, with no parsing.
 */
using System;
using System.Globalization;
using System.Linq;
using VN;
using Xunit;

/// <summary>The script parser (instructions, if-chains, menus, values, errors) and the resource paths of NovelAutoPath.</summary>
public sealed class ParserTests
{
    /// <summary>
    /// Every script is parsed as t.txt, which is why each error message below begins with that
    /// name.
    /// </summary>
    static ParsedScript Parse(string text) => new NovelParser().Parse("t.txt", text);

    /// <summary>
    /// Removes every Inst from the type name, so SayInst prints as Say and IfExprInst as IfExpr.
    /// </summary>
    static string Kinds(ParsedScript s) => string.Join(" ", s.instructions.Select(i => i.GetType().Name.Replace("Inst", "")));

    /// <summary>An atom as "!var" or "var>=3"; a string value is shown in quotes, so "1" and 1 differ.</summary>
    static string Atom(bool negate, string var, string op, object value) =>
        (negate ? "!" : "") + var + (op == null ? "" : op + (value is string str ? "\"" + str + "\"" : Convert.ToString(value, CultureInfo.InvariantCulture)));

    /// <summary>A condition as "a==1 & b | !c": AND-lists joined by " | ".</summary>
    static string Dnf(BoolExpr e) =>
        string.Join(" | ", e.ors.Select(and => string.Join(" & ", and.Select(a => Atom(a.negate, a.var, a.cmpOp, a.cmpValue)))));

    /// <summary>
    /// The cast is unchecked, so a pc that is not a SayInst throws InvalidCastException.
    /// </summary>
    static string Say(ParsedScript s, int pc) => ((SayInst)s.instructions[pc]).text;

    [Fact]
    public void IfChainClosesOnAPlainLineAtTheIfIndent()
    {
        var s = Parse("""
            label start:
                set x = false
                if x:
                    say "A"
                say "B"
            """);

        // Program counters: 0 Label, 1 Set, 2 If, 3 Say A, 4 EndIf, 5 Say B. The dedented say
        // closes the chain with an EndIf in front of it, and endPc points at that EndIf.
        Assert.Equal("Label Set If Say EndIf Say", Kinds(s));
        Assert.Equal(("A", "B"), (Say(s, 3), Say(s, 5)));
        Assert.Equal(4, ((IfInst)s.instructions[2]).endPc);
    }

    [Fact]
    public void ElifAndElseAtTheIfIndentContinueTheChain()
    {
        var s = Parse("""
            label start:
                if !seen:
                    say "A"
                elif trust >= 3:
                    say "B"
                else:
                    say "C"
                say "D"
            """);

        // An elif becomes an Else followed by its own If. That gives 0 Label, 1 If, 2 Say A, 3
        // Else, 4 If, 5 Say B, 6 Else, 7 Say C, 8 EndIf, 9 Say D, with one EndIf closing the whole
        // chain.
        Assert.Equal("Label If Say Else If Say Else Say EndIf Say", Kinds(s));
        var first = (IfInst)s.instructions[1];
        var second = (IfInst)s.instructions[4];
        Assert.Equal("!seen", Atom(first.negate, first.var, first.cmpOp, first.cmpValue));
        Assert.Equal("trust>=3", Atom(second.negate, second.var, second.cmpOp, second.cmpValue));
        // A number after a comparison is stored as an int, not as a float or a string.
        Assert.IsType<int>(second.cmpValue);
        // A false test jumps to elsePc: the first If to the elif's If at 4, the second to the else
        // body at 7. Every endPc, including both Else ones, points at the shared EndIf at 8.
        Assert.Equal((4, 8), (first.elsePc, first.endPc));
        Assert.Equal((7, 8), (second.elsePc, second.endPc));
        Assert.Equal((8, 8), (((ElseInst)s.instructions[3]).endPc, ((ElseInst)s.instructions[6]).endPc));
    }

    [Fact]
    public void AndOrConditionsInIfAndElifGiveIfExprInstsWithTheSameJumps()
    {
        var s = Parse("""
            label start:
                if a == 1 and b:
                    say "A"
                elif c or !d:
                    say "C"
                else:
                    say "E"
                say "after"
            """);

        // A condition with and or or gives IfExprInst in place of IfInst, with the same layout and
        // jump targets; its condition is kept as an OR of AND lists.
        Assert.Equal("Label IfExpr Say Else IfExpr Say Else Say EndIf Say", Kinds(s));
        var first = (IfExprInst)s.instructions[1];
        var second = (IfExprInst)s.instructions[4];
        Assert.Equal("a==1 & b", Dnf(first.expr));
        Assert.Equal("c | !d", Dnf(second.expr));
        Assert.Equal((4, 8), (first.elsePc, first.endPc));
        Assert.Equal((7, 8), (second.elsePc, second.endPc));
        Assert.Equal((8, 8), (((ElseInst)s.instructions[3]).endPc, ((ElseInst)s.instructions[6]).endPc));
    }

    [Theory]
    [InlineData("label a:\n \tsay \"x\"", "[VN Parser] t.txt:2 Mixed tabs and spaces in indentation.")]
    [InlineData("label a:\n\tsay \"x\"\n    say \"y\"", "[VN Parser] t.txt:3 Indentation uses tabs, but this line uses spaces.")]
    [InlineData("label a:\n    say \"x\"\n\tsay \"y\"", "[VN Parser] t.txt:3 Indentation uses spaces, but this line uses tabs.")]
    [InlineData("label a:\n      say \"x\"", "[VN Parser] t.txt:2 Spaces indentation must be multiple of 4.")]
    [InlineData("label a:\nsay \"x\"\nlabel a:", "[VN Parser] t.txt:3:1 Duplicate label: a")]
    [InlineData("label a:\n    menu:\n    say \"x\"", "[VN Parser] t.txt:3:5 Menu has no options.")]
    [InlineData("if x:\n    say \"1\"\nelse:\n    say \"2\"\nelif y:\n    say \"3\"", "[VN Parser] t.txt:5:1 elif after else:")]
    [InlineData("label a:\ndance now", "[VN Parser] t.txt:2:1 Unknown command: dance now")]
    [InlineData("menu:\n    \"Go\" if a == -> go", "[VN Parser] t.txt:2 Bad condition: missing right side value")]
    public void ErrorsNameTheFileLineAndFault(string text, string firstLine)
    {
        // Indentation faults and a bad condition name only the line. Other faults also give the
        // column, as 3:5 for a menu at column 5 with no options under it.
        var e = Assert.Throws<Exception>(() => Parse(text));
        // Only the first line is compared, because located errors carry further lines, shown in
        // the next test.
        Assert.Equal(firstLine, e.Message.Split('\n')[0]);
    }

    [Fact]
    public void LocatedErrorShowsTheLineWithTabsExpandedAMarkerAndACaret()
    {
        // The leading tab puts dance at column 5; the message keeps the raw tab in the command
        // text and leaves out the # comment.
        var e = Assert.Throws<Exception>(() => Parse("label a:\n\tdance\tnow # late"));

        // The echoed line expands tabs to stops of four, so the tab after dance becomes four
        // spaces. The marker line wraps the character at the column in <<< and >>>, and the caret
        // line pads with non-breaking spaces.
        Assert.Equal(
            "[VN Parser] t.txt:2:5 Unknown command: dance\tnow\n" +
            "    dance    now # late\n" +
            "    <<<d>>>ance    now # late\n" +
            "\u00A0\u00A0\u00A0\u00A0^",
            e.Message);
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData("false", false)]
    [InlineData("3", 3)]
    [InlineData("3.5", 3.5f)]
    [InlineData("\"two\\nlines\"", "two\nlines")]
    [InlineData("left", "left")]
    public void SetValueIsTypedByItsText(string text, object expected)
    {
        // Assert.Equal on objects compares type as well as value. These rows pin true and false to
        // bool, 3 to int, 3.5 to float, a quoted value to an unescaped string and a bare word to a
        // plain string.
        var set = (SetInst)Parse("set x = " + text).instructions[0];

        Assert.Equal(expected, set.value);
    }

    [Fact]
    public void MenuReadsCaptionPreludeAndOptionTargets()
    {
        var s = Parse("""
            label start:
                menu:
                    "Where now?"
                    set n = 2.0
                    "Stay" -> stay
                    "Leave" - leave
                    "Onward" -> "chapter2.txt"::start
                say "x"
            """);

        var menu = (MenuInst)s.instructions[1];
        // The first string under menu: is the caption, and a set line before the options goes into
        // prelude, not into the instruction list.
        Assert.Equal("Where now?", menu.caption);
        Assert.Equal(2, Assert.IsType<SetInst>(Assert.Single(menu.prelude)).value);
        // Both -> and a single - lead to a target; "file"::label splits into file and label, and a
        // plain label gets an empty file name, not null.
        Assert.Equal(
            new[] { ("Stay", "", "stay"), ("Leave", "", "leave"), ("Onward", "chapter2.txt", "start") },
            menu.options.Select(o => (o.text, o.targetFile, o.targetLabel)));
        // Options written without an if have a null cond.
        Assert.All(menu.options, o => Assert.Null(o.cond));
    }

    [Fact]
    public void MenuOptionConditionsAreReadInDnf()
    {
        var s = Parse("""
            menu:
                "Go" if a == 1 and b or !c -> go
                "Left" if route == "left" -> left
            """);

        var options = ((MenuInst)s.instructions[0]).options;
        // and binds tighter than or, so the first condition is two AND lists; a quoted compare
        // value stays a string and prints in quotes.
        Assert.Equal(("go", "a==1 & b | !c"), (options[0].targetLabel, Dnf(options[0].cond)));
        Assert.Equal(("left", "route==\"left\""), (options[1].targetLabel, Dnf(options[1].cond)));
    }

    [Theory]
    [InlineData("Mira", "smile", null, "VN/ch/mira/smile")]
    [InlineData("layer:bg", "sky", null, "VN/bg/sky")]
    [InlineData("layer:background", "sky", null, "VN/bg/sky")]
    [InlineData("layer:mid", "sky", null, "VN/mid/sky")]
    [InlineData("layer:middle", "sky", null, "VN/mid/sky")]
    [InlineData("layer:front", "sky", null, "VN/fg/sky")]
    [InlineData("layer:fg", "sky", null, "VN/fg/sky")]
    [InlineData("layer:fx", "sky", null, "VN/fx/sky")]
    [InlineData("layer:clouds", "sky", null, "VN/fx/sky")]
    [InlineData("layer:", "sky", "mid", "VN/mid/sky")]
    [InlineData("mira", " ", null, "")]
    [InlineData(" ", "smile", null, "")]
    public void SpritePathFollowsTheTarget(string target, string sprite, string onLayer, string expected)
    {
        // Characters map to VN/ch/ with the name lowercased, then the sprite. Layer names map by
        // alias to bg, mid or fg, and fx or any unknown name such as clouds goes to fx. An empty
        // layer name takes onLayer, and a blank sprite or target gives an empty path.
        Assert.Equal(expected, NovelAutoPath.ResolveSpritePath(target, sprite, onLayer));
    }

    [Theory]
    [InlineData("forest", "VN/bg/forest")]
    [InlineData("night\\city", "VN/bg/night/city")]
    [InlineData("/forest/", "VN/bg/forest")]
    [InlineData("", "")]
    public void BackgroundPathUsesForwardSlashesOnly(string id, string expected)
    {
        // Backslashes become forward slashes and leading and trailing slashes are trimmed; an
        // empty id gives an empty path.
        Assert.Equal(expected, NovelAutoPath.ResolveBackgroundPath(id));
    }

    [Theory]
    [InlineData(" BGM ", "VN/audio/music/theme")]
    [InlineData("se", "VN/audio/sfx/theme")]
    [InlineData("sound", "VN/audio/sfx/theme")]
    [InlineData("gui", "VN/audio/ui/theme")]
    [InlineData("vo", "VN/audio/voice/theme")]
    [InlineData("ambience", "VN/audio/sfx/theme")]
    [InlineData(null, "VN/audio/sfx/theme")]
    public void AudioCategoryAliasesPickTheFolder(string category, string expected)
    {
        // Categories are trimmed and matched without case. bgm goes to music, gui to ui and vo to
        // voice; se, sound, ambience and null all fall to sfx.
        Assert.Equal(expected, NovelAutoPath.ResolveAudioPath(category, "theme"));
    }
}
