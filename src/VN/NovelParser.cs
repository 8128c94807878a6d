/*
 * Turns the text of one script file into a ParsedScript, a flat list of instructions plus a map
 * from label names to instruction indices. Parse walks the lines once. Each line has its comment
 * stripped and its indentation measured, then closes any menu or if blocks it dedents out of, and
 * is finally matched against the commands in a fixed order. Open blocks live on one stack shared
 * by that loop: menus as tuples holding their indent and instruction index, and if chains as
 * IfChain records whose jump targets are filled in when the chain closes. Helper methods read
 * quoted strings, tokens, values, positions and boolean conditions, and syntax errors are raised
 * through Throw as exceptions naming the file and line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace VN
{
    /// <summary>
    /// Holds no fields; all parse state lives in locals of Parse, so one instance can parse several
    /// files in turn.
    /// </summary>
    public sealed class NovelParser
    {
        /// <summary>
        /// fileName is stored on the result and used in error messages. The text may use \n, \r\n
        /// or \r line endings. Parse either returns the whole script or throws on the first bad
        /// line, so a partly parsed script never comes back.
        /// </summary>
        public ParsedScript Parse(string fileName, string text)
        {
            var script = new ParsedScript { fileName = fileName };
            // Both \r\n and a lone \r become \n before the split, so line numbers count the same
            // for any line-ending style. A trailing newline leaves an empty last element, which
            // the blank check skips.
            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

            // indentation
            IndentMode indentMode = IndentMode.Unknown;
            // Only ever set to 4 by CountIndent, so space indentation is counted in steps of four.
            int? spacesStep = null;

            // Track real script blocks:
            // - menu blocks: ("menu", indent, menuInstIndex)
            // - if chains: IfChain objects pushed on stack
            var blockStack = new Stack<object>();

            for (int i = 0; i < lines.Length; i++)
            {
                // 1-based, matching what an editor shows. It goes into every instruction and every
                // error message.
                int lineNo = i + 1;
                string raw = lines[i];

                // The comment is cut before the blank test, so a line holding only a comment is
                // skipped entirely and cannot close a menu or if block by its indentation.
                string stripped = StripComment(raw).TrimEnd();
                if (string.IsNullOrWhiteSpace(stripped))
                    continue;

                // Measured on the unstripped line, since StripComment and TrimEnd only touch the
                // end. The result is an indent level (a tab count, or spaces divided by four), not
                // a column.
                int indent = CountIndent(raw, ref indentMode, ref spacesStep, fileName, lineNo);
                string trimmed = stripped.TrimStart();

                // Close any blocks that ended due to dedent
                while (blockStack.Count > 0)
                {
                    // Close menu if dedent
                    if (blockStack.Peek() is (string kind, int menuIndent, int menuIdx))
                    {
                        // A menu has no continuation keywords, so any line at or left of the
                        // menu's own indent ends it. Example: a menu: line at level 1 is closed by
                        // the next line at level 1 or 0, and the loop then looks at the block
                        // below it.
                        if (indent <= menuIndent)
                        {
                            // A menu closed with zero options is an error reported at the line
                            // that closed it, with the caret on that line's first non-space
                            // character, not at the menu: line.
                            var popped = ((string, int, int))blockStack.Pop();
                            // Validate menu has options
                            if (popped.Item1 == "menu" && ((MenuInst)script.instructions[popped.Item3]).options.Count == 0)
                                Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Menu has no options.");
                            // Re-checks the new top of the stack, so one dedent can close several
                            // nested blocks in a row.
                            continue;
                        }
                        // The top menu still encloses this line, so nothing beneath it can close
                        // either.
                        break;
                    }
                    // Close if-chain if dedent
                    else if (blockStack.Peek() is IfChain chain)
                    {
                        // An if-chain closes on a dedent, or on a line at its own indent that is
                        // not elif, else or endif; those keep it open.
                        if (indent < chain.indent || (indent == chain.indent && !ContinuesIfChain(trimmed)))
                        {
                            // Example: an if at level 0 holding an if at level 1, then else: at
                            // level 0. The inner chain has indent 1 and 0 < 1, so it is popped and
                            // patched. The outer chain has indent 0, the line is at 0 and is
                            // else:, so it stays open to receive the else.
                            blockStack.Pop();
                            // Patching appends an EndIfInst, so it must run now, before this
                            // line's own instruction is added. The chain's endPc then points at
                            // that EndIfInst.
                            PatchIfChainEnd(script, chain, lineNo);
                            continue;
                        }
                        // The chain on top is still open for this line, so blocks beneath it stay
                        // open too.
                        break;
                    }
                    else
                    {
                        // Only menu tuples and IfChain records are pushed in this method; any
                        // other object would simply be dropped here.
                        blockStack.Pop();
                    }
                }

                // If inside menu block and indented deeper, parse as option (or menu prelude command)
                if (blockStack.Count > 0 && blockStack.Peek() is (string kind2, int menuIndent2, int menuIdx2) && kind2 == "menu")
                {
                    // After the closing loop, a menu left on top always has a smaller indent than
                    // this line. Every line reaching here is therefore read as part of the menu: a
                    // caption, a prelude command or an option. Each path ends in continue or a
                    // throw, so no other commands are parsed inside a menu.
                    if (indent > menuIndent2)
                    {
                        // Captions, prelude commands and options are stored on the MenuInst object
                        // itself, not in script.instructions, so they take no instruction index.
                        var mi = (MenuInst)script.instructions[menuIdx2];
                        // ---- Menu prelude / caption ----
                        // Allows:
                        //   menu:
                        //     "Caption"
                        //     with fade 0.25
                        //     pause 0.5
                        //     hero "Text" - label   (if it looks like a speaker line)
                        {
                            // caption must be first string on its own line
                            int cc = 0;
                            while (cc < trimmed.Length && char.IsWhiteSpace(trimmed[cc])) cc++;
                            // A quoted string alone on its line is the caption. Example: "Where
                            // to?" sets the caption. "Go" - left has text after the quote, so cc
                            // is reset and the line falls through to the option parsers below.
                            if (cc < trimmed.Length && trimmed[cc] == '"')
                            {
                                int saveq = cc;
                                string cap = ReadQuotedString(trimmed, ref cc, fileName, lineNo);
                                int after = cc;
                                while (after < trimmed.Length && char.IsWhiteSpace(trimmed[after])) after++;
                                if (after >= trimmed.Length)
                                {
                                    // Only one caption per menu: a second caption line throws.
                                    if (!string.IsNullOrEmpty(mi.caption))
                                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Menu caption already set (only one caption supported).");
                                    mi.caption = cap;
                                    continue;
                                }
                                // not a caption, fallthrough
                                cc = saveq;
                            }

                            // with transition time
                            if (trimmed.StartsWith("with ", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same syntax as the top-level with command, but the instruction
                                // goes into mi.prelude instead of the instruction list.
                                var mw = Regex.Match(trimmed, @"^with\s+([A-Za-z]+)\s+([0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase);
                                if (!mw.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad with syntax. Use: with fade 0.5");
                                mi.prelude.Add(new WithInst(lineNo,
                                    ParseTransition(mw.Groups[1].Value),
                                    ParseFloat(mw.Groups[2].Value, fileName, lineNo)));
                                continue;
                            }

                            // pause
                            if (trimmed.StartsWith("pause ", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same syntax as the top-level pause, recorded on mi.prelude.
                                var mp = Regex.Match(trimmed, @"^pause\s+([0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase);
                                if (!mp.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad pause syntax. Use: pause 0.5");
                                mi.prelude.Add(new PauseInst(lineNo, ParseFloat(mp.Groups[1].Value, fileName, lineNo)));
                                continue;
                            }

                            // debug
                            if (trimmed.StartsWith("debug", StringComparison.OrdinalIgnoreCase))
                            {
                                // The argument is everything after the first five characters,
                                // trimmed. Both "debug all" and a bare "debug" give an empty
                                // argument. Example: "debug trust" gives "trust".
                                string arg = (trimmed.Length > 5) ? trimmed.Substring(5).Trim() : "";
                                if (string.Equals(arg, "all", StringComparison.OrdinalIgnoreCase)) arg = "";
                                mi.prelude.Add(new DebugInst(lineNo, arg));
                                continue;
                            }

                            // set
                            if (trimmed.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
                            {
                                // Menu set lines go through ParseSetLine, whose variable-name and
                                // value rules differ from the top-level set parsed further down.
                                ParseSetLine(trimmed, fileName, lineNo, out var vset, out var op, out var valset);
                                mi.prelude.Add(new SetInst(lineNo, vset, op, valset));
                                continue;
                            }

                            // audio commands as prelude
                            if (TryParseAudioInst(trimmed, fileName, lineNo, out var audInstr))
                            {
                                // TryParseAudioInst returned true, so the line began with music,
                                // sfx, ui or voice and was built into an audio instruction.
                                mi.prelude.Add(audInstr);
                                continue;
                            }

                            // say-style menu item: `hero "Hi" - label` or `hero "Hi" if cond -> label`
                            if (LooksLikeSayMenuItem(trimmed))
                            {
                                // A token before the quoted text marks a say-style option. The
                                // speaker is read and checked, and the option gets the text,
                                // target and condition. Example: hero "Hi" if trust >= 3 -> talk
                                // gives text Hi, label talk and a one-atom condition.
                                ParseMenuSayOption(trimmed, fileName, lineNo,
                                    out var who, out var optText, out var optFile, out var optLabel, out var cond);

                                // MenuOption takes text, label, file, then condition, in that
                                // order.
                                mi.options.Add(new MenuOption(optText, optLabel, optFile, cond));
                                continue;
                            }

                            // fallback: option can be:
                            //   "Text" -> label
                            //   "Text" - label
                            //   "Text" if cond -> label
                            ParseMenuOption(trimmed, fileName, lineNo, raw, FirstNonWsColumn(raw),
                                out var opt, out var optFile2, out var optLabel2, out var optCond);
                            // Any line that matched nothing above must be a plain quoted option.
                            // ParseMenuOption throws otherwise, with the caret on the first
                            // non-space character.
                            mi.options.Add(new MenuOption(opt, optLabel2, optFile2, optCond));
                            continue;
                        }
                    }
                }

                // ---- Normal instruction parsing ----

                // debug
                if (trimmed.StartsWith("debug", StringComparison.OrdinalIgnoreCase))
                {
                    string arg = (trimmed.Length > 5) ? trimmed.Substring(5).Trim() : "";
                    if (string.Equals(arg, "all", StringComparison.OrdinalIgnoreCase)) arg = "";
                    // Checked before every other command, so any line starting with debug, in any
                    // letter case, becomes a DebugInst here.
                    script.instructions.Add(new DebugInst(lineNo, arg));
                    continue;
                }

                // label
                if (trimmed.StartsWith("label ", StringComparison.OrdinalIgnoreCase))
                {
                    // Label names may use any Unicode letter, digits and underscore, and the line
                    // must end with a colon.
                    var m = Regex.Match(trimmed, @"^label\s+([\p{L}0-9_]+)\s*:\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad label syntax. Use: label start:");
                    string lbl = m.Groups[1].Value;
                    if (script.labels.ContainsKey(lbl))
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Duplicate label: " + lbl);

                    // The label maps to the index its LabelInst is about to take, which is the
                    // current instruction count. Example: with 7 instructions already added,
                    // "label start:" maps start to 7 and the LabelInst lands at 7.
                    script.labels[lbl] = script.instructions.Count;
                    script.instructions.Add(new LabelInst(lineNo, lbl));
                    continue;
                }

                // menu
                if (Regex.IsMatch(trimmed, @"^menu\s*:\s*$", RegexOptions.IgnoreCase))
                {
                    // The index is taken before the add, so the block-stack entry and later option
                    // lines can find this MenuInst by position.
                    int idx = script.instructions.Count;
                    script.instructions.Add(new MenuInst(lineNo));
                    // The entry keeps the menu line's own indent; its options must sit deeper than
                    // that.
                    blockStack.Push(("menu", indent, idx));
                    continue;
                }

                // if
                if (trimmed.StartsWith("if ", StringComparison.OrdinalIgnoreCase))
                {
                    // The single-comparison form is read here; a condition with and/or goes
                    // through ParseIfExpr, as menu option conditions do.
                    var m = Regex.Match(trimmed, @"^if\s+(!?)([A-Za-z0-9_\.]+)\s*(==|!=|>=|<=|>|<)?\s*([A-Za-z0-9_\-\.]+|""[^""]*"")?\s*:\s*$", RegexOptions.IgnoreCase);
                    // Stays null for the single-comparison form. Example: "if trust >= 3:" gives
                    // var trust, op >=, rhs int 3, and "if !seen:" gives var seen, negated, with
                    // no op. A line such as "if a and b:" fails the regex and becomes an
                    // IfExprInst instead.
                    Instruction condInst = null;
                    if (!m.Success)
                        condInst = ParseIfExpr(trimmed, "if", raw, fileName, lineNo, "Bad if syntax. Use: if seen:  or if trust >= 3:");

                    // old single-cond form (no and/or)
                    bool negate = m.Groups[1].Value == "!";
                    // When the regex failed, every group is unsuccessful. op then comes out null,
                    // no right side is parsed, and condInst is used in place of a new IfInst.
                    string v = m.Groups[2].Value;
                    string op = m.Groups[3].Success ? m.Groups[3].Value : null;
                    object rhs = null;
                    if (op != null)
                    {
                        // An operator needs a right side: "if trust >=:" matches the regex but
                        // throws here.
                        if (!m.Groups[4].Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad if syntax. Missing right side value.");
                        rhs = ParseValue(m.Groups[4].Value.Trim(), fileName, lineNo);
                    }

                    // The condition's index is recorded so elif, else and the chain's closing can
                    // later patch its elsePc and endPc.
                    int condIdx = script.instructions.Count;
                    script.instructions.Add(condInst ?? new IfInst(lineNo, v, negate, op, rhs));

                    // The chain remembers the if line's indent. elif, else: and endif at that same
                    // indent keep it open.
                    var chain = new IfChain { indent = indent };
                    chain.ifIdx.Add(condIdx);

                    // Pushed on top of any enclosing block, so deeper lines that follow are the
                    // if's body until a dedent.
                    blockStack.Push(chain);
                    continue;
                }

                // elif
                if (trimmed.StartsWith("elif ", StringComparison.OrdinalIgnoreCase))
                {
                    // The closing loop has already popped deeper blocks, so the chain on top is
                    // the innermost one still open for this line.
                    if (blockStack.Count == 0 || !(blockStack.Peek() is IfChain))
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "elif without matching if:");
                    var chain = (IfChain)blockStack.Peek();
                    // Once else: has been seen, no further elif may join the chain.
                    if (chain.elseUsed)
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "elif after else:");

                    // The same single-comparison grammar as the if line, with elif as the keyword.
                    var m = Regex.Match(trimmed, @"^elif\s+(!?)([A-Za-z0-9_\.]+)\s*(==|!=|>=|<=|>|<)?\s*([A-Za-z0-9_\-\.]+|""[^""]*"")?\s*:\s*$", RegexOptions.IgnoreCase);
                    Instruction condInst = null;
                    if (!m.Success)
                        condInst = ParseIfExpr(trimmed, "elif", raw, fileName, lineNo, "Bad elif syntax. Use: elif trust >= 3:");

                    // old single-cond form (no and/or)
                    bool negate = m.Groups[1].Value == "!";
                    string v = m.Groups[2].Value;
                    string op = m.Groups[3].Success ? m.Groups[3].Value : null;
                    object rhs = null;
                    if (op != null)
                    {
                        if (!m.Groups[4].Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad elif syntax. Missing right side value.");
                        rhs = ParseValue(m.Groups[4].Value.Trim(), fileName, lineNo);
                    }

                    // Previous if's false branch goes to the new if
                    int prevJumpIdx = chain.ifIdx[chain.ifIdx.Count - 1];
                    // The previous condition's elsePc points one past the ElseInst placeholder
                    // added next, which is this elif's condition. Example: an if at index 0 with
                    // its body at 1; here Count is 2, so index 0 gets elsePc 3, the ElseInst takes
                    // 2 and the elif condition takes 3.
                    SetElsePc(script.instructions[prevJumpIdx], script.instructions.Count + 1); // +1 because we add Else first then If

                    int elseIdx = script.instructions.Count;
                    // Ends the previous branch. Its endPc is filled in by PatchIfChainEnd when the
                    // chain closes.
                    script.instructions.Add(new ElseInst(lineNo)); // placeholder to skip next branch
                    chain.elseIdx.Add(elseIdx);

                    int condIdx = script.instructions.Count;
                    script.instructions.Add(condInst ?? new IfInst(lineNo, v, negate, op, rhs));
                    // Added to ifIdx so the next elif or else patches this condition's elsePc.
                    chain.ifIdx.Add(condIdx);

                    continue;
                }

                // else
                if (Regex.IsMatch(trimmed, @"^else\s*:\s*$", RegexOptions.IgnoreCase))
                {
                    if (blockStack.Count == 0 || !(blockStack.Peek() is IfChain))
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "else: without matching if:");
                    var chain = (IfChain)blockStack.Peek();
                    if (chain.elseUsed)
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "duplicate else:");
                    // Marked so that a later elif or a second else: throws.
                    chain.elseUsed = true;

                    int prevJumpIdx = chain.ifIdx[chain.ifIdx.Count - 1];
                    // The same arithmetic as for elif: elsePc skips this ElseInst and lands on the
                    // else body. Example: an if at 0, body at 1, then else: gives index 0 elsePc
                    // 3, the ElseInst at 2 and the body from 3. If the chain closes at count 4,
                    // the EndIfInst is 4, and both the if and the ElseInst get endPc 4.
                    SetElsePc(script.instructions[prevJumpIdx], script.instructions.Count + 1);

                    int elseIdx = script.instructions.Count;
                    script.instructions.Add(new ElseInst(lineNo));
                    chain.elseIdx.Add(elseIdx);
                    continue;
                }

                // endif (optional but nice)
                if (Regex.IsMatch(trimmed, @"^endif\s*$", RegexOptions.IgnoreCase))
                {
                    // endif with no open block at all throws at once.
                    if (blockStack.Count == 0)
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "endif without matching if:");
                    // close nearest if-chain
                    while (blockStack.Count > 0)
                    {
                        // Walks down to the nearest if chain. A menu met first throws, and any
                        // other object above the chain is discarded.
                        if (blockStack.Peek() is (string kind, int menuIndent, int menuIdx) && kind == "menu")
                        {
                            // endif inside menu is illegal because menu option lines are blocks too
                            Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "endif inside menu block (bad indentation/structure). Dedent first.");
                        }
                        if (blockStack.Peek() is IfChain ic)
                        {
                            blockStack.Pop();
                            // Patching appends the EndIfInst, so an explicit endif produces the
                            // same instructions as closing the chain by dedent.
                            PatchIfChainEnd(script, ic, lineNo);
                            break;
                        }
                        blockStack.Pop();
                    }
                    continue;
                }

                // set
                if (trimmed.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
                {
                    // Variable names allow ASCII letters, digits, '_' and '.', and the value is
                    // everything after the operator. Example: "set trust += 1" gives var trust, op
                    // +=, value int 1. "set route = "left"" gives the string left.
                    var m = Regex.Match(trimmed, @"^set\s+([A-Za-z0-9_\.]+)\s*(=|\+=|\-=)\s*(.+)\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success)
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad set syntax. Use: set trust += 1  OR set seen = true");

                    string v = m.Groups[1].Value;
                    string op = m.Groups[2].Value;
                    var value = ParseValue(m.Groups[3].Value.Trim(), fileName, lineNo);

                    script.instructions.Add(new SetInst(lineNo, v, op, value));
                    continue;
                }

                // say
                if (trimmed.StartsWith("say", StringComparison.OrdinalIgnoreCase))
                {
                    // pos starts just past the three letters of say. A longer word such as sayit
                    // throws, since its fourth character is not whitespace. A bare say passes this
                    // test but throws below for missing text.
                    int pos = 3;
                    if (!(pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) && trimmed.Length != 3)
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad say syntax. Use: say hero \"Hello\"  OR  say \"Hello\"");

                    // skip whitespace
                    while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
                    if (pos >= trimmed.Length)
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad say syntax. Use: say hero \"Hello\"  OR  say \"Hello\"");

                    string who;
                    string sayText;

                    // A quote right after say means there is no speaker, and the line is
                    // attributed to narrator.
                    if (trimmed[pos] == '"')
                    {
                        // say "Hello" -> narrator
                        who = "narrator";
                        sayText = ReadQuotedString(trimmed, ref pos, fileName, lineNo);
                    }
                    else
                    {
                        // speaker token up to whitespace
                        int speakerStart = pos;
                        while (pos < trimmed.Length && !char.IsWhiteSpace(trimmed[pos])) pos++;
                        // The speaker is the token up to the next whitespace. It must consist only
                        // of Unicode letters, digits and '_'.
                        who = trimmed.Substring(speakerStart, pos - speakerStart);

                        // validate speaker characters (letters incl unicode, digits, underscore)
                        if (!Regex.IsMatch(who, @"^[\p{L}0-9_]+$"))
                            Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad speaker name: " + who);

                        // skip whitespace
                        while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
                        // After a speaker, quoted text is required: say hero Hello throws here.
                        if (pos >= trimmed.Length || trimmed[pos] != '"')
                            Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad say syntax. Missing quoted text.");

                        sayText = ReadQuotedString(trimmed, ref pos, fileName, lineNo);
                    }

                    // skip whitespace and ensure end
                    while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
                    // Nothing may follow the closing quote: say hero "Hi" extra throws.
                    if (pos != trimmed.Length)
                        Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad say syntax. Unexpected trailing characters.");

                    script.instructions.Add(new SayInst(lineNo, who, sayText));
                    continue;
                }

                // save/load
                if (Regex.IsMatch(trimmed, @"^autosave\s*$", RegexOptions.IgnoreCase))
                {
                    script.instructions.Add(new AutoSaveInst(lineNo));
                    continue;
                }
                if (trimmed.StartsWith("save ", StringComparison.OrdinalIgnoreCase))
                {
                    // The slot must be a run of digits; a negative or named slot fails the match.
                    var m = Regex.Match(trimmed, @"^save\s+([0-9]+)\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad save syntax. Use: save 3");
                    script.instructions.Add(new SaveInst(lineNo, int.Parse(m.Groups[1].Value)));
                    continue;
                }
                if (trimmed.StartsWith("load ", StringComparison.OrdinalIgnoreCase))
                {
                    var m = Regex.Match(trimmed, @"^load\s+([0-9]+)\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad load syntax. Use: load 3");
                    script.instructions.Add(new LoadInst(lineNo, int.Parse(m.Groups[1].Value)));
                    continue;
                }

                // jump
                if (trimmed.StartsWith("jump ", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after "jump " is the target. A quoted file name followed by ::
                    // and a label goes to ParseFileLabel; anything else is kept whole as a label
                    // with an empty file name. Example: jump "chapter2.txt"::start gives file
                    // chapter2.txt and label start, while jump start gives only label start.
                    string target = trimmed.Substring(5).Trim();
                    string f;
                    string l;

                    if (target.StartsWith("\"") && target.Contains("::"))
                        ParseFileLabel(target, out f, out l, fileName, lineNo);
                    else
                    {
                        f = "";
                        l = target;
                    }

                    script.instructions.Add(new JumpInst(lineNo, f, l));
                    continue;
                }

                // call / return
                if (trimmed.StartsWith("call ", StringComparison.OrdinalIgnoreCase))
                {
                    // Targets are read exactly as for jump.
                    string target = trimmed.Substring(5).Trim();
                    string f;
                    string l;

                    if (target.StartsWith("\"") && target.Contains("::"))
                        ParseFileLabel(target, out f, out l, fileName, lineNo);
                    else
                    {
                        f = "";
                        l = target;
                    }

                    script.instructions.Add(new CallInst(lineNo, f, l));
                    continue;
                }

                if (Regex.IsMatch(trimmed, @"^return\s*$", RegexOptions.IgnoreCase))
                {
                    script.instructions.Add(new ReturnInst(lineNo));
                    continue;
                }

                // end
                if (Regex.IsMatch(trimmed, @"^end\s*$", RegexOptions.IgnoreCase))
                {
                    script.instructions.Add(new EndInst(lineNo));
                    continue;
                }

                // layer parallax
                if (trimmed.StartsWith("layer ", StringComparison.OrdinalIgnoreCase))
                {
                    // Layer names are ASCII letters, digits and '_'. The factor is a non-negative
                    // decimal such as 0.12 or .5.
                    var m = Regex.Match(trimmed, @"^layer\s+([A-Za-z0-9_]+)\s+parallax\s+([0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad layer syntax. Use: layer bg parallax 0.12");
                    script.instructions.Add(new LayerParallaxInst(lineNo, m.Groups[1].Value, ParseFloat(m.Groups[2].Value, fileName, lineNo)));
                    continue;
                }

                // scene bg ...
                if (trimmed.StartsWith("scene ", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the bg form is accepted. The with clause is optional; without it the
                    // transition is None and the time 0. Example: "scene bg forest with fade 0.6"
                    // gives key forest, Fade and 0.6.
                    var m = Regex.Match(trimmed, @"^scene\s+bg\s+([A-Za-z0-9_\-]+)(?:\s+with\s+([A-Za-z]+)\s+([0-9]*\.?[0-9]+))?\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad scene syntax. Use: scene bg forest with fade 0.6");

                    string key = m.Groups[1].Value;
                    // An unmatched group has an empty value, which ParseTransition turns into
                    // None.
                    TransitionType tr = ParseTransition(m.Groups[2].Value);
                    float t = m.Groups[3].Success ? ParseFloat(m.Groups[3].Value, fileName, lineNo) : 0f;

                    script.instructions.Add(new SceneInst(lineNo, key, tr, t));
                    continue;
                }

                // show
                if (trimmed.StartsWith("show ", StringComparison.OrdinalIgnoreCase))
                {
                    // ParseShow throws on bad input, so the out values are always filled when it
                    // returns.
                    ParseShow(trimmed, fileName, lineNo, out string target, out string sprite, out AnchorPos at, out string onLayer, out TransitionType tr, out float t);

                    script.instructions.Add(new ShowInst(lineNo, target, sprite, onLayer, at, tr, t));
                    continue;
                }

                // hide
                if (trimmed.StartsWith("hide ", StringComparison.OrdinalIgnoreCase))
                {
                    // Targets may contain ':', so prefixed names such as layer:fx match. The with
                    // clause works as in scene.
                    var m = Regex.Match(trimmed, @"^hide\s+([A-Za-z0-9_\:]+)(?:\s+with\s+([A-Za-z]+)\s+([0-9]*\.?[0-9]+))?\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad hide syntax. Use: hide hero with fade 0.3");

                    string target = m.Groups[1].Value;
                    TransitionType tr = ParseTransition(m.Groups[2].Value);
                    float t = m.Groups[3].Success ? ParseFloat(m.Groups[3].Value, fileName, lineNo) : 0f;

                    script.instructions.Add(new HideInst(lineNo, target, tr, t));
                    continue;
                }

                // move
                if (trimmed.StartsWith("move ", StringComparison.OrdinalIgnoreCase))
                {
                    // The lazy position group stops at the first " time ", so a point such as
                    // (0.2, 0.5) with a space inside is kept whole. The ease clause is optional,
                    // and a missing or unknown name gives Linear.
                    var m = Regex.Match(trimmed, @"^move\s+([A-Za-z0-9_\:]+)\s+to\s+(.+?)\s+time\s+([0-9]*\.?[0-9]+)(?:\s+ease\s+([A-Za-z]+))?\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad move syntax. Use: move hero to left time 0.9 ease inout");

                    string target = m.Groups[1].Value;
                    AnchorPos to = ParsePos(m.Groups[2].Value.Trim(), fileName, lineNo);
                    float t = ParseFloat(m.Groups[3].Value, fileName, lineNo);
                    EaseType ease = ParseEase(m.Groups[4].Value);

                    script.instructions.Add(new MoveInst(lineNo, target, to, t, ease));
                    continue;
                }

                // with
                if (trimmed.StartsWith("with ", StringComparison.OrdinalIgnoreCase))
                {
                    // A standalone transition: a name and a non-negative time are both required.
                    var m = Regex.Match(trimmed, @"^with\s+([A-Za-z]+)\s+([0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad with syntax. Use: with fade 0.5");

                    TransitionType tr = ParseTransition(m.Groups[1].Value);
                    float t = ParseFloat(m.Groups[2].Value, fileName, lineNo);

                    script.instructions.Add(new WithInst(lineNo, tr, t));
                    continue;
                }

                // pause
                if (trimmed.StartsWith("pause ", StringComparison.OrdinalIgnoreCase))
                {
                    var m = Regex.Match(trimmed, @"^pause\s+([0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase);
                    if (!m.Success) Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Bad pause syntax. Use: pause 0.5");

                    script.instructions.Add(new PauseInst(lineNo, ParseFloat(m.Groups[1].Value, fileName, lineNo)));
                    continue;
                }

                // music / sfx / ui / voice
                if (TryParseAudioInst(trimmed, fileName, lineNo, out var audInst))
                {
                    script.instructions.Add(audInst);
                    continue;
                }

                // Audio and world commands are tried last. Both return false only when the first
                // token is not theirs, which leaves the unknown-command error below.
                if (TryParseWorldInst(trimmed, fileName, lineNo, raw, out var worldInst))
                {
                    script.instructions.Add(worldInst);
                    continue;
                }

                // Every command path above ends in continue or a throw, so reaching this line
                // means no command matched.
                Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), "Unknown command: " + trimmed);
            }

            // finish if-chains and menus
            while (blockStack.Count > 0)
            {
                // Chains still open at the end of the file are patched innermost first, each
                // getting its own EndIfInst, recorded at lines.Length, the number of the last
                // split line. Example: an if at level 0 and one at level 1, both open with n
                // instructions: the inner gets endPc n and its EndIfInst at n, the outer endPc n+1
                // and its EndIfInst at n+1.
                var top = blockStack.Pop();
                if (top is IfChain ic)
                {
                    PatchIfChainEnd(script, ic, lines.Length);
                }
                // A menu still open at the end of the file is rejected at its "menu:" line.
                else if (top is (string kind, int menuIndent, int menuIdx) && kind == "menu" && ((MenuInst)script.instructions[menuIdx]).options.Count == 0)
                {
                    // There is no closing line to blame, so the error points at the menu: line
                    // itself, found through the line number stored on its MenuInst.
                    int menuLine = script.instructions[menuIdx].line;
                    Throw(fileName, menuLine, lines[menuLine - 1], FirstNonWsColumn(lines[menuLine - 1]), "Menu has no options.");
                }
            }

            return script;
        }

        /// <summary>
        /// Reads show &lt;target&gt; &lt;sprite&gt; followed by at, onlayer and with clauses in any
        /// order. Tokens come from SplitTokens, so quoted tokens lose their quotes. Defaults are
        /// the center anchor, no transition and time 0.
        /// </summary>
        private static void ParseShow(string trimmed, string file, int lineNo,
                                     out string target, out string sprite, out AnchorPos at, out string onLayer,
                                     out TransitionType tr, out float t)
        {
            target = "";
            sprite = "";
            at = AnchorPos.Named("center");
            onLayer = "";
            tr = TransitionType.None;
            t = 0f;

            var parts = SplitTokens(trimmed);
            // show hero idle at left onlayer char with fade 0.3
            if (parts.Count < 3)
                Throw(file, lineNo, "Bad show syntax. Use: show hero idle ...");

            target = parts[1];
            sprite = parts[2];
            // A target written layer:<name> puts the sprite on that layer, otherwise it goes on
            // char. Example: "show layer:fx glow" gives onLayer fx. A later onlayer clause
            // replaces either value.
            onLayer = target.StartsWith("layer:", StringComparison.OrdinalIgnoreCase) ? parts[1].Split(':')[1] : "char";

            int i = 3;
            while (i < parts.Count)
            {
                // Clause keywords are matched in any letter case; their arguments are kept as
                // written.
                string kw = parts[i].ToLowerInvariant();

                if (kw == "at")
                {
                    i++;
                    if (i >= parts.Count) Throw(file, lineNo, "show ... at <pos> missing pos");
                    // A point such as (0.3,0.5) must be one token here, since tokens split on
                    // whitespace.
                    at = ParsePos(parts[i], file, lineNo);
                    i++;
                }
                else if (kw == "onlayer")
                {
                    i++;
                    if (i >= parts.Count) Throw(file, lineNo, "show ... onlayer <layer> missing layer");
                    onLayer = parts[i];
                    i++;
                }
                else if (kw == "with")
                {
                    i++;
                    if (i >= parts.Count) Throw(file, lineNo, "show ... with <transition> <time> missing transition");
                    // with needs both a name and a time. An unknown name becomes None, but the
                    // time must still parse as a float.
                    tr = ParseTransition(parts[i]);
                    i++;
                    if (i >= parts.Count) Throw(file, lineNo, "show ... with <transition> <time> missing time");
                    t = ParseFloat(parts[i], file, lineNo);
                    i++;
                }
                else
                {
                    // unknown trailing token; skipped
                    i++;
                }
            }
        }

        /// <summary>
        /// Reads a condition as an OR of AND-groups, so and binds tighter than or, and there is no
        /// grouping. Example: "a and b or !c" yields ors [[a, b], [!c]]. p is a cursor over the
        /// tokens shared by the local functions below.
        /// </summary>
        private static BoolExpr ParseBoolExpr(string s, string file, int lineNo)
        {
            var toks = TokenizeExpr(s);
            int p = 0;

            // An atom is an optional !, a variable token and an optional comparison with one
            // value. Example: "trust >= 3" gives var trust, op >=, value int 3, and "!seen" gives
            // var seen, negated, with no op.
            CondAtom ParseAtom()
            {
                if (p >= toks.Count) Throw(file, lineNo, "Bad condition: unexpected end");

                bool negate = false;
                if (toks[p] == "!") { negate = true; p++; if (p >= toks.Count) Throw(file, lineNo, "Bad condition: ! without var"); }

                string var = toks[p++];
                string cmpOp = null;
                object cmpValue = null;
                if (p < toks.Count && IsCmp(toks[p]))
                {
                    cmpOp = toks[p++];
                    if (p >= toks.Count) Throw(file, lineNo, "Bad condition: missing right side value");
                    // Quoted tokens still carry their quotes from TokenizeExpr, so ParseValue
                    // turns them into strings rather than numbers.
                    cmpValue = ParseValue(toks[p++], file, lineNo);
                }

                return new CondAtom { var = var, negate = negate, cmpOp = cmpOp, cmpValue = cmpValue };
            }

            // Gathers atoms joined by and, matched in any letter case.
            List<CondAtom> ParseTerm()
            {
                var atoms = new List<CondAtom> { ParseAtom() };
                while (p < toks.Count && string.Equals(toks[p], "and", StringComparison.OrdinalIgnoreCase))
                {
                    p++;
                    atoms.Add(ParseAtom());
                }
                return atoms;
            }

            var expr = new BoolExpr();
            // There is always at least one term, so an empty condition throws in ParseAtom.
            expr.ors.Add(ParseTerm());

            while (p < toks.Count && string.Equals(toks[p], "or", StringComparison.OrdinalIgnoreCase))
            {
                p++;
                expr.ors.Add(ParseTerm());
            }

            // Any token left after the last term throws. Example: "a b" reads atom a, sees neither
            // a comparison nor or, and stops on b.
            if (p != toks.Count)
                Throw(file, lineNo, "Bad condition: unexpected token '" + toks[p] + "'");

            return expr;
        }

        private static bool IsCmp(string t)
        {
            return t == "==" || t == "!=" || t == ">=" || t == "<=" || t == ">" || t == "<";
        }

        /// <summary>
        /// Splits a condition into quoted strings, operators, and/or keywords and barewords.
        /// Two-character operators come before &gt; &lt; ! in the pattern, so &gt;= is one token.
        /// \b keeps and/or inside words such as android as part of a bareword. Characters matching
        /// no alternative, such as spaces or parentheses, produce no token.
        /// </summary>
        private static List<string> TokenizeExpr(string s)
        {
            // tokens:
            // - "\"...\"" string literal token output as: "\"abc\""
            // - operators: == != >= <= > < !
            // - keywords: and or
            // - barewords: [A-Za-z0-9_\.\-]+
            var rx = new Regex(@"""([^""]*)""|==|!=|>=|<=|>|<|!|\b(?:and|or)\b|[A-Za-z0-9_\.\-]+", RegexOptions.IgnoreCase);
            var res = new List<string>();
            foreach (Match m in rx.Matches(s))
            {
                // Quoted strings are rebuilt with their quotes so ParseValue can tell the string
                // "3" from the number 3.
                if (m.Groups[1].Success) res.Add("\"" + m.Groups[1].Value + "\"");
                else res.Add(m.Value);
            }
            return res;
        }

        private static void ParseCond(string s, string file, int lineNo,
                                     out string var, out bool neg, out string op, out object rhs)
        {
            // forms:
            //  seen
            //  !seen
            //  trust >= 3
            //  route == "left"
            //  start != "x"
            var m = Regex.Match(s, @"^(!?)([A-Za-z0-9_\.]+)\s*(==|!=|>=|<=|>|<)?\s*([A-Za-z0-9_\-\.]+|""[^""]*"")?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                Throw(file, lineNo, "Bad condition syntax. Example: if seen  / if !seen / if trust >= 3");

            neg = m.Groups[1].Value == "!";
            var = m.Groups[2].Value;
            op = m.Groups[3].Success ? m.Groups[3].Value : null;

            rhs = null;
            if (op != null)
            {
                if (!m.Groups[4].Success) Throw(file, lineNo, "Bad condition syntax. Missing right side value.");
                rhs = ParseValue(m.Groups[4].Value.Trim(), file, lineNo);
            }
        }

        /// <summary>
        /// Reads "Text", an optional if condition, a - or -&gt; separator and a target. baseCol is
        /// the raw column of the line's first non-space character, so baseCol + pos puts the caret
        /// on the right raw character. Example: "Stay" if trust &gt;= 3 -&gt; stay gives text Stay,
        /// condition trust &gt;= 3 and label stay.
        /// </summary>
        private static void ParseMenuOption(string trimmed, string file, int lineNo, string rawLine, int baseCol,
                                           out string text, out string optFile, out string optLabel, out BoolExpr cond)
        {
            int pos = 0;
            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
            // Plain options must begin with a quote; lines with a speaker token are handled by
            // ParseMenuSayOption.
            if (pos >= trimmed.Length || trimmed[pos] != '"')
                Throw(file, lineNo, rawLine, baseCol + pos, "Bad menu option. Use: \"Text\" - label  OR  \"Text\" if cond - label");

            text = ReadQuotedString(trimmed, ref pos, file, lineNo);

            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;

            // optional: if <expr>
            string condStr = null;
            // "if" counts only when followed by whitespace, so option text followed by a word like
            // iffy is not taken as a condition.
            if (pos + 2 <= trimmed.Length && string.Compare(trimmed, pos, "if", 0, 2, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                int after = pos + 2;
                if (after < trimmed.Length && char.IsWhiteSpace(trimmed[after]))
                {
                    pos = after;
                    while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;

                    int sep = FindMenuSeparator(trimmed, pos);
                    if (sep < 0)
                        Throw(file, lineNo, rawLine, baseCol + pos, "Bad menu option. Missing '-' or '->' after condition.");

                    // The condition is the trimmed text between if and the separator. pos is left
                    // on the separator, so the search below finds the same one.
                    condStr = trimmed.Substring(pos, sep - pos).Trim();
                    pos = sep;
                }
            }

            // pos should be at separator
            int sep2 = FindMenuSeparator(trimmed, pos);
            if (sep2 < 0)
                Throw(file, lineNo, rawLine, baseCol + pos, "Bad menu option. Use: \"Text\" - label  OR  \"Text\" if cond - label");

            // -> skips two characters, - skips one.
            pos = (trimmed.Substring(sep2).StartsWith("->")) ? (sep2 + 2) : (sep2 + 1);

            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
            if (pos >= trimmed.Length)
                Throw(file, lineNo, rawLine, baseCol + pos, "Bad menu option. Missing target label.");

            string target = trimmed.Substring(pos).Trim();
            cond = null;

            // The condition is parsed only after the target is known, and stays null when there
            // was no if.
            if (!string.IsNullOrWhiteSpace(condStr))
                cond = ParseBoolExpr(condStr, file, lineNo);

            // Targets follow the same rule as jump: a quoted file name with :: goes to
            // ParseFileLabel, anything else is the label.
            if (target.StartsWith("\"") && target.Contains("::"))
                ParseFileLabel(target, out optFile, out optLabel, file, lineNo);
            else
            {
                optFile = "";
                optLabel = target;
            }

            if (string.IsNullOrWhiteSpace(optLabel))
                Throw(file, lineNo, "Bad menu option target label.");
        }

        /// <summary>
        /// Returns the index of the first -&gt; preceded by whitespace, or of the first - with
        /// whitespace on both sides, and -1 if neither is found. Minus signs and hyphens can
        /// therefore appear in conditions. Example: in hp &gt; -1 - flee, the '-' before 1 is
        /// followed by a digit and skipped, so the later " - " is the separator.
        /// </summary>
        private static int FindMenuSeparator(string s, int start)
        {
            // look for " - " or "->" preceded by whitespace
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] == '-')
                {
                    if (i + 1 < s.Length && s[i + 1] == '>')
                    {
                        // ensure preceded by whitespace
                        if (i > 0 && char.IsWhiteSpace(s[i - 1])) return i;
                    }
                    else
                    {
                        // "-" must be surrounded by whitespace
                        if (i > 0 && char.IsWhiteSpace(s[i - 1]) && i + 1 < s.Length && char.IsWhiteSpace(s[i + 1])) return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Example: "chapter2.txt"::start gives file chapter2.txt and label start. Spaces around ::
        /// are allowed, but the label must be ASCII letters, digits or '_', and nothing may follow
        /// it.
        /// </summary>
        private static void ParseFileLabel(string s, out string file, out string label, string curFile, int lineNo)
        {
            var m = Regex.Match(s, @"^""([^""]+)""\s*::\s*([A-Za-z0-9_]+)\s*$");
            if (!m.Success)
                Throw(curFile, lineNo, "Bad file::label syntax. Use: \"chapter2.txt\"::start");

            file = m.Groups[1].Value.Trim();
            label = m.Groups[2].Value.Trim();
        }

        /// <summary>
        /// Cuts the line at the first # outside a double-quoted string. Inside a string, a
        /// backslash skips the next character, so an escaped quote does not end the string.
        /// Example: say "a # b" # note keeps say "a # b" and a trailing space that the caller
        /// trims.
        /// </summary>
        private static string StripComment(string raw)
        {
            bool inStr = false;
            bool esc = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (esc) { esc = false; continue; }
                if (c == '\\' && inStr) { esc = true; continue; }
                if (c == '"') inStr = !inStr;
                if (c == '#' && !inStr) return raw.Substring(0, i);
            }
            return raw;
        }

        private enum IndentMode { Unknown, Tabs, Spaces }

        /// <summary>
        /// Counts leading tabs or spaces and returns the indent level. The first indented line
        /// fixes the file's style in mode, and later lines using the other character throw, as does
        /// any line mixing both. Space indents must be a multiple of the step: 8 spaces give level
        /// 2, 6 spaces throw. Unindented lines return 0 and leave mode unchanged.
        /// </summary>
        private static int CountIndent(string raw, ref IndentMode mode, ref int? spacesStep, string file, int lineNo)
        {
            int tabs = 0;
            int spaces = 0;

            // Counting stops at the first character that is neither tab nor space.
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\t') { tabs++; continue; }
                if (c == ' ')
                {
                    spaces++;
                    continue;
                }
                break;
            }

            if (tabs > 0 && spaces > 0)
                Throw(file, lineNo, "Mixed tabs and spaces in indentation.");

            if (mode == IndentMode.Unknown)
            {
                if (tabs > 0) mode = IndentMode.Tabs;
                else if (spaces > 0)
                {
                    mode = IndentMode.Spaces;
                    if (spacesStep == null) spacesStep = 4;
                }
            }

            if (mode == IndentMode.Tabs)
            {
                if (spaces > 0)
                    Throw(file, lineNo, "Indentation uses tabs, but this line uses spaces.");
                return tabs;
            }

            if (mode == IndentMode.Spaces)
            {
                if (tabs > 0)
                    Throw(file, lineNo, "Indentation uses spaces, but this line uses tabs.");
                int step = spacesStep ?? 4;
                if ((spaces % step) != 0)
                    Throw(file, lineNo, $"Spaces indentation must be multiple of {step}.");
                return spaces / step;
            }

            return 0;
        }

        /// <summary>
        /// An open if/elif/else chain on the block stack. It holds the if line's indent, the
        /// indices of each condition instruction in order (the if first, then each elif), the
        /// indices of each ElseInst placeholder, and whether else: has been seen.
        /// </summary>
        private sealed class IfChain
        {
            public int indent;
            public List<int> ifIdx = new List<int>();
            public List<int> elseIdx = new List<int>();
            public bool elseUsed;
        }

        private static void PatchIfChainEnd(ParsedScript script, IfChain chain, int lineNo)
        {
            // endPc is the index the EndIfInst is about to take, so every condition and ElseInst
            // in the chain points at it. Call this only when popping the chain and before any
            // later instruction is added.
            int endPc = script.instructions.Count;

            // patch internal jumps to end
            foreach (int idx in chain.ifIdx)
                if (script.instructions[idx] is IfExprInst x) x.endPc = endPc;
                else ((IfInst)script.instructions[idx]).endPc = endPc;

            foreach (int idx in chain.elseIdx)
                ((ElseInst)script.instructions[idx]).endPc = endPc;

            // Carries the line that closed the chain, or the last line number when the file ended
            // first.
            script.instructions.Add(new EndIfInst(lineNo));
        }

        /// <summary>
        /// elif, else and endif at an if's own indent belong to its chain; any other line there
        /// closes it.
        /// </summary>
        private static bool ContinuesIfChain(string trimmed)
        {
            // Example: else: and ELSE : both keep the chain open, while say "x" at the same indent
            // ends it.
            return trimmed.StartsWith("elif ", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(trimmed, @"^(else\s*:|endif)\s*$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The and/or form of if and elif: "if a == 1 and b:" gives an IfExprInst whose condition
        /// is read by ParseBoolExpr.
        /// </summary>
        private static IfExprInst ParseIfExpr(string trimmed, string keyword, string raw, string fileName, int lineNo, string error)
        {
            // The lazy group stops before the trailing colon and optional spaces, so everything
            // between the keyword and that colon becomes the condition. Example: "if a == 1 and
            // b:" gives the condition a == 1 and b.
            var m = Regex.Match(trimmed, "^" + keyword + @"\s+(.+?)\s*:\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                Throw(fileName, lineNo, raw, FirstNonWsColumn(raw), error);
            return new IfExprInst(lineNo, ParseBoolExpr(m.Groups[1].Value, fileName, lineNo));
        }

        private static void SetElsePc(Instruction condInst, int elsePc)
        {
            // Chain conditions are added only by the if and elif branches, as either an IfExprInst
            // or an IfInst; the cast covers the latter.
            if (condInst is IfExprInst x) x.elsePc = elsePc;
            else ((IfInst)condInst).elsePc = elsePc;
        }

        private static bool TryParseAudioInst(string trimmed, string file, int lineNo, out Instruction inst)
        {
            inst = null;
            if (string.IsNullOrWhiteSpace(trimmed)) return false;

            // Returns false only when the first token is not music, sfx, ui or voice, matched as a
            // whole token in any case. Once one of those keywords is seen, a bad line throws
            // rather than falling through to other parsers.
            var parts = SplitTokens(trimmed);
            if (parts.Count == 0) return false;

            string kw = parts[0].ToLowerInvariant();

            // music ...
            if (kw == "music")
            {
                if (parts.Count < 2) Throw(file, lineNo, "Bad music syntax. Use: music play <id> [fade 0.5] [loop] OR music stop [fade 0.5]");
                string sub = parts[1].ToLowerInvariant();

                if (sub == "play")
                {
                    if (parts.Count < 3) Throw(file, lineNo, "Bad music play syntax. Use: music play <id> [fade 0.5] [loop]");
                    string id = parts[2];
                    // Loops unless once or noloop is given, and the last of loop, once and noloop
                    // wins. fade stays -1 when no fade clause is given. Example: "music play theme
                    // fade 0.5 once" gives id theme, loop false, fade 0.5.
                    bool loop = true;
                    float fade = -1f;

                    int j = 3;
                    while (j < parts.Count)
                    {
                        string t = parts[j].ToLowerInvariant();
                        if (t == "loop") { loop = true; j++; continue; }
                        if (t == "once" || t == "noloop") { loop = false; j++; continue; }
                        if (t == "fade")
                        {
                            j++;
                            if (j >= parts.Count) Throw(file, lineNo, "music play ... fade <sec> missing value");
                            fade = ParseFloat(parts[j], file, lineNo);
                            j++;
                            continue;
                        }
                        Throw(file, lineNo, "Unknown music play argument: " + parts[j]);
                    }

                    inst = new MusicPlayInst(lineNo, id, loop, fade);
                    return true;
                }
                else if (sub == "stop")
                {
                    // fade stays -1 when no fade clause follows stop.
                    float fade = -1f;
                    int j = 2;
                    while (j < parts.Count)
                    {
                        string t = parts[j].ToLowerInvariant();
                        if (t == "fade")
                        {
                            j++;
                            if (j >= parts.Count) Throw(file, lineNo, "music stop ... fade <sec> missing value");
                            fade = ParseFloat(parts[j], file, lineNo);
                            j++;
                            continue;
                        }
                        Throw(file, lineNo, "Unknown music stop argument: " + parts[j]);
                    }
                    inst = new MusicStopInst(lineNo, fade);
                    return true;
                }
                else
                {
                    // Any subcommand other than play or stop throws, so music never falls through
                    // to later parsers.
                    Throw(file, lineNo, "Bad music syntax. Use: music play <id> ... OR music stop ...");
                }
            }

            // sfx ...
            if (kw == "sfx")
            {
                // sfx, ui and voice share one shape: an id, then vol/volume and pitch pairs in any
                // order, each defaulting to 1, with the last repeat winning. Example: "sfx door
                // vol 0.6" gives volume 0.6 and pitch 1. The volume value is not clamped here.
                if (parts.Count < 2) Throw(file, lineNo, "Bad sfx syntax. Use: sfx <id> [vol 1] [pitch 1]");
                string id = parts[1];
                float vol = 1f;
                float pitch = 1f;

                int j = 2;
                while (j < parts.Count)
                {
                    string t = parts[j].ToLowerInvariant();
                    if (t == "vol" || t == "volume")
                    {
                        j++;
                        if (j >= parts.Count) Throw(file, lineNo, "sfx ... vol <0..1> missing value");
                        vol = ParseFloat(parts[j], file, lineNo);
                        j++;
                        continue;
                    }
                    if (t == "pitch")
                    {
                        j++;
                        if (j >= parts.Count) Throw(file, lineNo, "sfx ... pitch <x> missing value");
                        pitch = ParseFloat(parts[j], file, lineNo);
                        j++;
                        continue;
                    }
                    Throw(file, lineNo, "Unknown sfx argument: " + parts[j]);
                }

                inst = new SfxInst(lineNo, id, vol, pitch);
                return true;
            }

            // ui ...
            if (kw == "ui")
            {
                // Same argument rules as sfx, built into a UiSoundInst.
                if (parts.Count < 2) Throw(file, lineNo, "Bad ui syntax. Use: ui <id> [vol 1] [pitch 1]");
                string id = parts[1];
                float vol = 1f;
                float pitch = 1f;

                int j = 2;
                while (j < parts.Count)
                {
                    string t = parts[j].ToLowerInvariant();
                    if (t == "vol" || t == "volume")
                    {
                        j++;
                        if (j >= parts.Count) Throw(file, lineNo, "ui ... vol <0..1> missing value");
                        vol = ParseFloat(parts[j], file, lineNo);
                        j++;
                        continue;
                    }
                    if (t == "pitch")
                    {
                        j++;
                        if (j >= parts.Count) Throw(file, lineNo, "ui ... pitch <x> missing value");
                        pitch = ParseFloat(parts[j], file, lineNo);
                        j++;
                        continue;
                    }
                    Throw(file, lineNo, "Unknown ui argument: " + parts[j]);
                }

                inst = new UiSoundInst(lineNo, id, vol, pitch);
                return true;
            }

            // voice ...
            if (kw == "voice")
            {
                // Same argument rules as sfx, built into a VoiceInst.
                if (parts.Count < 2) Throw(file, lineNo, "Bad voice syntax. Use: voice <id> [vol 1] [pitch 1]");
                string id = parts[1];
                float vol = 1f;
                float pitch = 1f;

                int j = 2;
                while (j < parts.Count)
                {
                    string t = parts[j].ToLowerInvariant();
                    if (t == "vol" || t == "volume")
                    {
                        j++;
                        if (j >= parts.Count) Throw(file, lineNo, "voice ... vol <0..1> missing value");
                        vol = ParseFloat(parts[j], file, lineNo);
                        j++;
                        continue;
                    }
                    if (t == "pitch")
                    {
                        j++;
                        if (j >= parts.Count) Throw(file, lineNo, "voice ... pitch <x> missing value");
                        pitch = ParseFloat(parts[j], file, lineNo);
                        j++;
                        continue;
                    }
                    Throw(file, lineNo, "Unknown voice argument: " + parts[j]);
                }

                inst = new VoiceInst(lineNo, id, vol, pitch);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false unless the first token is world; from then on a bad line throws. The scene
        /// is the third token, return and result pairs may come in either order, and a repeated
        /// pair keeps its last value. Example: "world enter Arena return after result won" gives
        /// scene Arena, return label after and result variable won.
        /// </summary>
        private static bool TryParseWorldInst(string trimmed, string file, int lineNo, string rawLine, out Instruction inst)
        {
            inst = null;
            if (string.IsNullOrWhiteSpace(trimmed)) return false;

            // Format:
            // world enter <SceneName> return <label> [result <var>]
            var parts = SplitTokens(trimmed);
            if (parts.Count == 0) return false;
            if (!parts[0].Equals("world", StringComparison.OrdinalIgnoreCase)) return false;

            if (parts.Count < 3)
                Throw(file, lineNo, rawLine, FirstNonWsColumn(rawLine), "Bad world syntax. Use: world enter <SceneName> return <label> [result <var>].");

            if (!parts[1].Equals("enter", StringComparison.OrdinalIgnoreCase))
                Throw(file, lineNo, rawLine, FirstNonWsColumn(rawLine), "Bad world syntax. Use: world enter <SceneName> return <label> [result <var>].");

            string scene = parts[2];
            string returnLabel = null;
            string resultVar = null;

            int i = 3;
            while (i < parts.Count)
            {
                var tok = parts[i].ToLowerInvariant();
                if (tok == "return")
                {
                    i++;
                    if (i >= parts.Count) Throw(file, lineNo, rawLine, FirstNonWsColumn(rawLine), "world enter: missing return label after 'return'.");
                    returnLabel = parts[i];
                    i++;
                    continue;
                }

                if (tok == "result")
                {
                    i++;
                    if (i >= parts.Count) Throw(file, lineNo, rawLine, FirstNonWsColumn(rawLine), "world enter: missing variable name after 'result'.");
                    resultVar = parts[i];
                    i++;
                    continue;
                }

                Throw(file, lineNo, rawLine, FirstNonWsColumn(rawLine), "world enter: unknown token '" + parts[i] + "'. Expected: return <label> [result <var>].");
            }

            // The return label is required; result may be left out, leaving resultVar null.
            if (string.IsNullOrWhiteSpace(returnLabel))
                Throw(file, lineNo, rawLine, FirstNonWsColumn(rawLine), "world enter: missing required 'return <label>'.");

            inst = new WorldEnterInst(lineNo, scene, returnLabel, resultVar);
            return true;
        }

        // -------- tokenization + values --------
        private static List<string> SplitTokens(string line)
        {
            var res = new List<string>();
            // A double-quoted run is one token, with its quotes removed and no escape handling.
            // Everything else splits on whitespace. Example: music play "main theme" fade 1 gives
            // music, play, main theme, fade, 1.
            var rx = new Regex(@"""([^""]*)""|(\S+)");
            foreach (Match m in rx.Matches(line))
            {
                if (m.Groups[1].Success) res.Add(m.Groups[1].Value);
                else res.Add(m.Groups[2].Value);
            }
            return res;
        }

        /// <summary>
        /// Tries true/false, then int, then float, then a quoted string, and otherwise keeps the
        /// bare text as a string. Example: 3 is int 3, -2 is int -2, 0.5 is a float, "left" is the
        /// string left, and left unquoted is also the string left. The invariant culture means 0,5
        /// stays a string.
        /// </summary>
        private static object ParseValue(string s, string file, int lineNo)
        {
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;

            // string literal support: route == "left"
            var m = Regex.Match(s, @"^""(.*)""$");
            // Unescape handles only \n and \", unlike ReadQuotedString.
            if (m.Success) return Unescape(m.Groups[1].Value);

            return s;
        }

        /// <summary>
        /// Unknown or empty names give None rather than an error, so "with wipe 0.5" parses as no
        /// transition with time 0.5.
        /// </summary>
        private static TransitionType ParseTransition(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return TransitionType.None;
            s = s.Trim().ToLowerInvariant();
            switch (s)
            {
                case "fade": return TransitionType.Fade;
                case "dissolve": return TransitionType.Dissolve;
                default: return TransitionType.None;
            }
        }

        /// <summary>
        /// Unknown or missing names give Linear; only in, out and inout are recognised.
        /// </summary>
        private static EaseType ParseEase(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return EaseType.Linear;
            s = s.Trim().ToLowerInvariant();
            switch (s)
            {
                case "in": return EaseType.In;
                case "out": return EaseType.Out;
                case "inout": return EaseType.InOut;
                default: return EaseType.Linear;
            }
        }

        /// <summary>
        /// "(x, y)" with optional spaces and minus signs becomes a point; anything else becomes a
        /// lowercased named anchor. Example: (0.25, -0.1) gives Point(0.25, -0.1), and Left gives
        /// Named("left").
        /// </summary>
        private static AnchorPos ParsePos(string s, string file, int lineNo)
        {
            s = s.Trim();
            var m = Regex.Match(s, @"^\(\s*([\-0-9]*\.?[0-9]+)\s*,\s*([\-0-9]*\.?[0-9]+)\s*\)$");
            if (m.Success)
            {
                float x = ParseFloat(m.Groups[1].Value, file, lineNo);
                float y = ParseFloat(m.Groups[2].Value, file, lineNo);
                return AnchorPos.Point(x, y);
            }

            return AnchorPos.Named(s.ToLowerInvariant());
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal mark is always '.' whatever the device
        /// locale.
        /// </summary>
        private static float ParseFloat(string s, string file, int lineNo)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                Throw(file, lineNo, "Bad float: " + s);
            return f;
        }

        /// <summary>
        /// pos must be on the opening quote, and it is left just past the closing one so callers
        /// can keep scanning. A backslash before n, t, a quote or another backslash gives newline,
        /// tab, quote or backslash. Before any other character the backslash is dropped and the
        /// character kept, so \q reads as q.
        /// </summary>
        private static string ReadQuotedString(string s, ref int pos, string file, int lineNo)
        {
            if (pos < 0 || pos >= s.Length || s[pos] != '"')
                Throw(file, lineNo, "Expected quoted string.");

            pos++; // skip "
            var sb = new System.Text.StringBuilder();
            bool esc = false;

            while (pos < s.Length)
            {
                char c = s[pos++];
                if (esc)
                {
                    esc = false;
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        default: sb.Append(c); break;
                    }
                    continue;
                }

                if (c == '\\')
                {
                    esc = true;
                    continue;
                }

                if (c == '"')
                    return sb.ToString();

                sb.Append(c);
            }

            // Throw always raises, so the return below is never reached; the method must still
            // return a string on every path.
            Throw(file, lineNo, "Unterminated string literal.");
            return "";
        }

        private static string Unescape(string s)
        {
            // Only \n and \" are replaced; other backslash sequences, such as \t, stay as written
            // in quoted values read by ParseValue.
            return s.Replace("\\n", "\n").Replace("\\\"", "\"");
        }

        // Returns true if line is:  hero "Hey" ...
        // i.e. identifier then a quoted string.
        private static bool LooksLikeSayMenuItem(string trimmed)
        {
            int pos = 0;
            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
            if (pos >= trimmed.Length) return false;

            // speaker token
            int speakerStart = pos;
            while (pos < trimmed.Length)
            {
                char c = trimmed[pos];
                // This speaker token also accepts '-', unlike the say command. Any such token
                // followed by optional spaces and a quote counts. Example: hero "Hi" - a is true,
                // and "Hi" - a is false because no token precedes the quote.
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') { pos++; continue; }
                break;
            }
            if (pos == speakerStart) return false;

            // skip spaces
            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;

            return (pos < trimmed.Length && trimmed[pos] == '"');
        }

        // Parses:
        //   hero "Hey" - label
        //   hero "Hey" -> label
        //   hero "Hey" if cond -> label
        // Also returns the speaker name (who).
        private static void ParseMenuSayOption(string trimmed, string file, int lineNo,
                                              out string who, out string text, out string optFile, out string optLabel, out BoolExpr cond)
        {
            // After the speaker, the steps match ParseMenuOption. Errors here use the
            // three-argument Throw, so they show no caret line because the raw line is not passed
            // in.
            int pos = 0;
            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;

            // speaker
            int speakerStart = pos;
            while (pos < trimmed.Length)
            {
                char c = trimmed[pos];
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') { pos++; continue; }
                break;
            }
            who = trimmed.Substring(speakerStart, pos - speakerStart);

            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
            if (pos >= trimmed.Length || trimmed[pos] != '"')
                Throw(file, lineNo, "Bad say-menuitem. Use: hero \"Text\" - label  OR  hero \"Text\" if cond - label");

            text = ReadQuotedString(trimmed, ref pos, file, lineNo);

            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;

            // optional: if <expr>
            string condStr = null;
            if (pos + 2 <= trimmed.Length && string.Compare(trimmed, pos, "if", 0, 2, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                int after = pos + 2;
                if (after < trimmed.Length && char.IsWhiteSpace(trimmed[after]))
                {
                    pos = after;
                    while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;

                    int sep = FindMenuSeparator(trimmed, pos);
                    if (sep < 0)
                        Throw(file, lineNo, "Bad say-menuitem. Missing '-' or '->' after condition.");

                    condStr = trimmed.Substring(pos, sep - pos).Trim();
                    pos = sep;
                }
            }

            int sep2 = FindMenuSeparator(trimmed, pos);
            if (sep2 < 0)
                Throw(file, lineNo, "Bad say-menuitem. Use: hero \"Text\" - label  OR  hero \"Text\" if cond - label");

            pos = (trimmed.Substring(sep2).StartsWith("->")) ? (sep2 + 2) : (sep2 + 1);

            while (pos < trimmed.Length && char.IsWhiteSpace(trimmed[pos])) pos++;
            if (pos >= trimmed.Length)
                Throw(file, lineNo, "Bad say-menuitem. Missing target label.");

            string target = trimmed.Substring(pos).Trim();
            cond = null;

            if (!string.IsNullOrWhiteSpace(condStr))
                cond = ParseBoolExpr(condStr, file, lineNo);

            if (target.StartsWith("\"") && target.Contains("::"))
                ParseFileLabel(target, out optFile, out optLabel, file, lineNo);
            else
            {
                optFile = "";
                optLabel = target;
            }

            if (string.IsNullOrWhiteSpace(optLabel))
                Throw(file, lineNo, "Bad say-menuitem target label.");
        }

        private static void ParseSetLine(string trimmed, string file, int lineNo, out string varName, out string op, out object value)
        {
            // set <var> (=|+=|-=) <value>
            var m = Regex.Match(trimmed, @"^set\s+([^\s]+)\s*(\+=|\-=|=)\s*(.+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                Throw(file, lineNo, "Bad set syntax. Use: set var = 1   or   set var += 1");

            // Unlike the top-level set, the variable may be any non-space token, and the value
            // rules below differ from ParseValue.
            varName = m.Groups[1].Value;
            op = m.Groups[2].Value;
            string raw = m.Groups[3].Value.Trim();

            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) { value = true; return; }
            if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) { value = false; return; }

            // A value wrapped in quotes is read with ReadQuotedString, so \t and other escapes are
            // translated here.
            if (raw.StartsWith("\"") && raw.EndsWith("\"") && raw.Length >= 2)
            {
                int pos = 0;
                value = ReadQuotedString(raw, ref pos, file, lineNo);
                return;
            }

            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                // Values within 0.0001 of a whole number become int: 2 and 2.00001 both give int
                // 2, while 2.5 stays a float. Non-numeric, unquoted text falls through and is kept
                // as a bare string.
                if (Mathf.Abs(f - Mathf.Round(f)) < 0.0001f) value = (int)Mathf.Round(f);
                else value = f;
                return;
            }

            value = raw;
        }

        private static void Throw(string file, int line, string msg)
        {
            // Always throws a plain Exception whose message starts with [VN Parser] and file:line.
            // Callers rely on it never returning.
            throw new Exception($"[VN Parser] {file}:{line} {msg}");
        }

        private static void Throw(string file, int line, string rawLine, int col, string msg)
        {
            // col is a 1-based column in the raw line; values below 1 become 1.
            if (col < 1) col = 1;

            // Tabs are expanded to four spaces for display, and the column is mapped onto the
            // expanded text. Example: a tab, then foo, with col 2 expands to four spaces plus foo,
            // giving column 5, caret index 4 and the marked line "    <<<f>>>oo".
            var (expanded, expandedCol) = ExpandTabsAndMapColumn(rawLine ?? "", col, 4);

            // caret point (0-based for marker insertion)
            int caretIndex0 = Math.Max(0, Math.Min(expanded.Length, expandedCol - 1));

            // Show the line with the character at the caret marked.
            string detail = InsertMarker(expanded, caretIndex0);
            // Padded with non-breaking spaces up to the caret index, then ^, so the caret lines up
            // under the marked character.
            string caret = new string('\u00A0', caretIndex0) + "^";

            // The message holds file:line:column and the text, then the expanded line, the marked
            // line and the caret line, separated by newlines.
            throw new Exception($"[VN Parser] {file}:{line}:{expandedCol} {msg}\n{expanded}\n{detail}\n{caret}");
        }

        // Converts raw column (1-based, in raw string) to a displayed column (1-based, after tab expansion).
        // Returns (expandedLine, expandedColumn1Based).
        private static (string expanded, int expCol1) ExpandTabsAndMapColumn(string raw, int rawCol, int tabSize)
        {
            // Each tab becomes exactly tabSize spaces, not the distance to the next tab stop.
            // expandedBeforeRaw sums the expanded width of every character before rawIndex0. The
            // result is clamped to 1..length+1, so a column past the end maps to just after the
            // last character.
            if (rawCol < 1) rawCol = 1;

            int rawIndex0 = rawCol - 1;

            var sb = new System.Text.StringBuilder(raw.Length + 8);
            int expandedBeforeRaw = 0; // expanded count before raw char at rawIndex0

            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                bool checkingThis = (i < rawIndex0);

                if (c == '\t')
                {
                    for (int k = 0; k < tabSize; k++)
                    {
                        sb.Append(' ');
                        if (checkingThis) expandedBeforeRaw++;
                    }
                }
                else
                {
                    sb.Append(c);
                    if (checkingThis) expandedBeforeRaw++;
                }
            }

            int expCol1 = Math.Max(1, Math.Min(sb.Length + 1, expandedBeforeRaw + 1));
            return (sb.ToString(), expCol1);
        }

        private static string InsertMarker(string line, int index)
        {
            if (line == null) line = "";
            index = Math.Max(0, Math.Min(line.Length, index));
            // An index at or past the end appends <<<>>> to the line, so even an empty line shows
            // a marker.
            if (index >= line.Length) return line + "<<<>>>";
            return line.Substring(0, index) + "<<<" + line[index] + ">>>" + line.Substring(index + 1);
        }
        private static int FirstNonWsColumn(string raw)
        {
            // returns 1-based column of first non-space/tab char (raw, no tab expansion)
            if (string.IsNullOrEmpty(raw)) return 1;
            // Only spaces and tabs count as leading whitespace. Example: two tabs then text gives
            // column 3, a raw column that Throw later maps through tab expansion; a line of four
            // spaces gives 5.
            int i = 0;
            while (i < raw.Length && (raw[i] == ' ' || raw[i] == '\t')) i++;
            return i + 1;
        }
    }
}
