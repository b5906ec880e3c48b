/*
 * Holds the edited text as a list of lines without line breaks and records every change as an
 * undoable group of edits. All changes go through Replace, or several Replace calls wrapped in
 * Begin and Commit. Replace splices text in through Raw and pushes a group onto the undo stack.
 * Undo and Redo replay each group's stored old and new strings, backwards or forwards. Every group
 * carries a rising Id, and Dirty compares the top group's Id with the one remembered by MarkSaved.
 * Changed fires after each recorded change, Edited after each raw splice, and Reset when SetAll
 * replaces everything.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixvavex
{
    // ================================================================= 編集バッファ
    // 行の配列ベースのテキストバッファ + コマンド履歴つき undo/redo。
    // 各 Replace / 編集グループ（Begin〜Commit）を 1 件のコマンドとして記録し、
    // Undo/Redo は記録したスナップショット（文字列）を書き戻すだけ。
    // 座標はすべて (行, 列) で、列は文字数。
    internal class TextBuffer
    {
        /// <summary>
        /// Never empty: the split in SetAll yields at least one element, and Splice only removes
        /// lines it replaces, so End and Clamp can always index the last line.
        /// </summary>
        public List<string> Lines = new List<string> { "" };
        public event Action Changed;
        /// <summary>
        /// The buffer is clean when the top undo group's Id equals savedId, with 0 standing for an
        /// empty stack. For example, saving at Id 3 and then typing (Id 4) makes it dirty, and
        /// undoing back to the group with Id 3 makes it clean again.
        /// </summary>
        public bool Dirty { get { return (undo.Count > 0 ? undo.Peek().Id : 0) != savedId; } }
        /// <summary>
        /// Clearing Typing stops the next keystroke from merging into the saved group, so undoing
        /// the later typing lands exactly on the saved text.
        /// </summary>
        public void MarkSaved() { savedId = undo.Count > 0 ? undo.Peek().Id : 0; if (undo.Count > 0) undo.Peek().Typing = false; }

        // ---- 履歴（1 グループ ＝ 1 操作） ----
        sealed class Edit { public Pos Start; public string Old, New; }
        /// <summary>
        /// One undoable operation: its edits in the order they were applied, the caret and
        /// selection to restore on undo, and the caret to place on redo.
        /// </summary>
        sealed class Group
        {
            public int Id;
            /// <summary>
            /// Set only for a single non-newline keystroke insertion; only such a group can absorb
            /// the next keystroke, and MarkSaved and Undo clear it.
            /// </summary>
            public bool Typing;
            public Pos Caret0, Anchor0;   // 操作前のカーソル・選択
            public Pos Caret1;            // 操作後のカーソル
            public List<Edit> Edits = new List<Edit>();
        }

        /// <summary>
        /// idSeq only grows until SetAll resets it together with savedId, so every new or extended
        /// group gets an Id not used before.
        /// </summary>
        int idSeq, savedId;
        Group open;                       // Begin 中のグループ
        /// <summary>
        /// Nesting count of Begin calls; only the outermost Begin creates the group and only the
        /// matching outermost Commit pushes it.
        /// </summary>
        int depth;
        readonly Stack<Group> undo = new Stack<Group>(), redo = new Stack<Group>();

        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }
        public Pos End { get { return new Pos(Lines.Count - 1, Lines[Lines.Count - 1].Length); } }

        // CRLF/CR を LF に正規化（メモリ上は常に LF）
        public static string Normalize(string s) { return s.IndexOf('\r') < 0 ? s : s.Replace("\r\n", "\n").Replace('\r', '\n'); }

        /// <summary>
        /// A line before the start maps to (0,0), a line past the end maps to End, and otherwise
        /// the column is pinned into 0..line length.
        /// </summary>
        public Pos Clamp(Pos p)
        {
            if (p.Line < 0) return new Pos(0, 0);
            if (p.Line >= Lines.Count) return End;
            return new Pos(p.Line, Math.Max(0, Math.Min(p.Col, Lines[p.Line].Length)));
        }

        // 読み込み（履歴の初期化・保存済み扱い）
        public void SetAll(string text)
        {
            // Normalize replaces CRLF before lone CR, so a Windows line break becomes one "\n"
            // rather than two.
            Lines = new List<string>(Normalize(text).Split('\n'));
            // Resetting both ids to 0 makes the loaded text count as saved; any open batch is
            // dropped.
            undo.Clear(); redo.Clear(); idSeq = 0; savedId = 0; open = null; depth = 0;
            if (Reset != null) Reset();
            if (Changed != null) Changed();
        }

        public string GetAll(string eol) { return string.Join(eol, Lines.ToArray()); }

        /// <summary>
        /// Expects a ≤ b inside the buffer, and returns line breaks as "\n". Example: with lines
        /// "ab" and "cd", the range (0,1)-(1,1) gives "b\nc".
        /// </summary>
        public string GetText(Pos a, Pos b)
        {
            if (a.Line == b.Line) return Lines[a.Line].Substring(a.Col, b.Col - a.Col);
            var sb = new StringBuilder();
            sb.Append(Lines[a.Line], a.Col, Lines[a.Line].Length - a.Col);
            for (int i = a.Line + 1; i < b.Line; i++) { sb.Append('\n'); sb.Append(Lines[i]); }
            sb.Append('\n'); sb.Append(Lines[b.Line], 0, b.Col);
            return sb.ToString();
        }

        // 編集のたびに「行数の変化」を知らせる
        public event Action<int,int,int> Edited; // atLine,oldCount,newCount

        Pos Raw(Pos a, Pos b, string text)
        {
            // Edited receives the first line touched, the number of extra lines the old range
            // spanned and the number the new text spans; a replace inside one line reports (line,
            // 0, 0).
            Pos r = Splice(a, b, text);
            if (Edited != null) Edited(a.Line, b.Line - a.Line, r.Line - a.Line);
            return r;
        }

        // a〜b（a ≤ b）以外は触らずに text へ置き換え、挿入した text 末尾の位置を返す
        Pos Splice(Pos a, Pos b, string text)
        {
            // The text before a and after b survives and is glued around the new text.
            string head = Lines[a.Line].Substring(0, a.Col);
            string tail = Lines[b.Line].Substring(b.Col);
            if (text.IndexOf('\n') < 0)
            {
                Lines[a.Line] = head + text + tail;
                if (b.Line > a.Line) Lines.RemoveRange(a.Line + 1, b.Line - a.Line);
                return new Pos(a.Line, a.Col + text.Length);
            }
            // Example: with lines "hello" and "world", a=(0,2), b=(1,3) and text "X\nY", the parts
            // become "heX" and "Yld". Both old lines are replaced, and the result is (1,1), the
            // end of "Y".
            string[] parts = text.Split('\n');
            int n = parts.Length;
            int lastLen = parts[n - 1].Length;
            parts[0] = head + parts[0];
            parts[n - 1] += tail;
            Lines.RemoveRange(a.Line, b.Line - a.Line + 1);
            Lines.InsertRange(a.Line, parts);
            return new Pos(a.Line + n - 1, lastLen);
        }

        // start に text を置いたときの末尾位置
        static Pos EndOf(Pos start, string text)
        {
            // Example: start (2,5) with "ab\ncd" finds one break at index 2, giving (3, 5-2-1) =
            // (3,2).
            int nl = 0, last = -1;
            for (int i = 0; i < text.Length; i++) if (text[i] == '\n') { nl++; last = i; }
            return nl == 0 ? new Pos(start.Line, start.Col + text.Length)
                           : new Pos(start.Line + nl, text.Length - last - 1);
        }

        // 複数箇所編集（貼り付け・行エディタなど）を 1 件のコマンドにまとめる
        public void Begin(Pos caret, Pos anchor)
        {
            if (depth++ == 0) open = new Group { Caret0 = caret, Anchor0 = anchor };
        }

        public void Commit(Pos caretAfter)
        {
            if (--depth > 0) return;
            Group g = open; open = null;
            // A batch that recorded no edits is dropped without touching the history, so the redo
            // stack survives.
            if (g == null || g.Edits.Count == 0) return;
            g.Caret1 = caretAfter;
            g.Id = ++idSeq;
            undo.Push(g); redo.Clear();
            if (Changed != null) Changed();
        }

        // a〜b を置き換え、挿入した text の末尾位置を返す
        // typing: キー入力由来なら連続入力を単語区切りごとにまとめる
        public Pos Replace(Pos a, Pos b, string text, Pos caret, Pos anchor, bool typing = false)
        {
            // The endpoints are put in order, so callers may pass the selection in either
            // direction.
            if (a > b) { Pos t = a; a = b; b = t; }
            string del = GetText(a, b);
            // Replacing nothing with nothing returns before anything is recorded, so no empty
            // group is pushed.
            if (del.Length == 0 && text.Length == 0) return a;

            // バッチ（Begin〜Commit）中は開いているグループに積む
            if (open != null)
            {
                // Inside a batch the edit is applied at once and appended; the caret and anchor
                // passed here are ignored, since Begin already captured them.
                Pos endB = Raw(a, b, text);
                open.Edits.Add(new Edit { Start = a, Old = del, New = text });
                return endB;
            }

            // 入力の連続は 1 グループにまとめて戻す単位を減らす
            if (typing && del.Length == 0 && text.Length == 1 && text[0] != '\n'
                && undo.Count > 0 && redo.Count == 0)
            {
                // Merging is allowed only when redo is empty, so a keystroke made after an undo
                // never extends a group older than the undone state.
                Group top = undo.Peek();
                if (top.Typing && top.Edits.Count == 1)
                {
                    Edit te = top.Edits[0];
                    // 英数字の入力中に空白を入れたら、単語ごとに戻る（IDE 風）
                    bool wordBreak = char.IsWhiteSpace(text[0]) && !char.IsWhiteSpace(te.New[te.New.Length - 1]);
                    // Example: "ab" typed at (0,0) ends at (0,2), so a 'c' typed at (0,2) grows
                    // the insertion to "abc". A 'c' typed anywhere else starts a new group, as
                    // does any keystroke once 200 characters have been merged. A space after a
                    // non-space also starts a new group, so that space and the word after it undo
                    // together.
                    if (EndOf(te.Start, te.New) == a && te.New.Length < 200 && !wordBreak)
                    {
                        Pos endC = Raw(a, b, text);
                        te.New += text;
                        top.Caret1 = endC;
                        // The grown group gets a fresh Id, so Dirty compares against the newest
                        // state.
                        top.Id = ++idSeq;
                        if (Changed != null) Changed();
                        return endC;
                    }
                }
            }

            Pos e = Raw(a, b, text);
            Group g = new Group
            {
                Id = ++idSeq, Caret0 = caret, Anchor0 = anchor, Caret1 = e,
                Typing = typing && del.Length == 0 && text.Length == 1 && text[0] != '\n',
            };
            g.Edits.Add(new Edit { Start = a, Old = del, New = text });
            // Any new group discards the redo history.
            undo.Push(g); redo.Clear();
            if (Changed != null) Changed();
            return e;
        }

        public bool Undo(out Pos caret, out Pos anchor)
        {
            caret = anchor = new Pos();
            if (undo.Count == 0) return false;
            Group g = undo.Pop();
            // Edits are reverted last-first because each later Start is measured in text produced
            // by the earlier edits. EndOf finds where each New ended, so that exact range is
            // swapped back to Old.
            for (int i = g.Edits.Count - 1; i >= 0; i--)
            {
                Edit ed = g.Edits[i];
                Raw(ed.Start, EndOf(ed.Start, ed.New), ed.Old);
            }
            // Cleared so that, once redone, this group cannot absorb further typing.
            g.Typing = false;
            redo.Push(g);
            caret = g.Caret0; anchor = g.Anchor0;
            if (Changed != null) Changed();
            return true;
        }

        public bool Redo(out Pos caret)
        {
            caret = new Pos();
            if (redo.Count == 0) return false;
            Group g = redo.Pop();
            // Redo applies the edits in their original order, replacing the span each Old occupies
            // with New.
            foreach (var ed in g.Edits) Raw(ed.Start, EndOf(ed.Start, ed.Old), ed.New);
            undo.Push(g);
            caret = g.Caret1;
            if (Changed != null) Changed();
            return true;
        }

        /// <summary>
        /// Raised only by SetAll, just before Changed.
        /// </summary>
        public event Action Reset;
    }
}
