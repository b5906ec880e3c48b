/*
 * A dialog for editing the highlight rules as plain text, with a usage tip, a multiline editor, a
 * status line and OK/Cancel buttons. Every edit runs Keywords.Parse on the whole text. The status
 * line then shows either the first problem, with a count of the others, or how many words will be
 * highlighted. The caller passes the current text in and reads Result after an OK close. Controls
 * are stacked top to bottom, each placed just below the bottom edge of the one above.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex
{
	// ---- Editing the list of words ----------------------------------------

	class KeywordForm : IxvavexDialog
	{
		readonly TextBox box;
		readonly Label info;

		public KeywordForm(string text, Font mono)
		{
			Text="Vega"+L.T("\u3000強調する言葉","  Highlighted words");

			string tip=L.T("1 行に「色 言葉」。この言葉の文字色が、どのファイルでも変わります。\n色：赤 橙 黄 緑 青 水 紫 灰（red orange … でも可）。言葉を /…/ で囲むと正規表現。\n大文字小文字は区別しません。言葉の途中には当てません（down は shutdown に当たらない）。上に書いたものが優先。# で始まる行は無視。",
				"One rule per line: \"color word\". The word's text color changes in every file.\nColors: red orange yellow green blue cyan purple gray. Wrap the word in /…/ for a regular expression.\nCase-insensitive; never matches inside a word. Earlier lines win. Lines starting with # are ignored.");
			// Height of the tip wrapped at 528 px, so the editor can start right below it.
			int h=Ui.WrapH(tip,Font,528);
			Controls.Add(new Label{Text=tip, Location=new Point(16,12), Size=new Size(528,h),
				ForeColor=Theme.Dim, BackColor=Theme.Bg, UseMnemonic=false});

			// The TextBox needs CRLF to show line breaks; reducing everything to LF first keeps
			// existing CRLF from turning into CR CR LF.
			box=new TextBox{Multiline=true, AcceptsReturn=true, AcceptsTab=false,
				ScrollBars=ScrollBars.Vertical, WordWrap=false, Font=mono,
				Text=(text??"").Replace("\r\n","\n").Replace("\n","\r\n"),
				Location=new Point(16,18+h), Size=new Size(528,260),
				BackColor=Theme.BgLog, ForeColor=Theme.Text, BorderStyle=BorderStyle.FixedSingle};

			// Two text lines tall, so a long problem message can wrap once; AutoEllipsis cuts off
			// the rest.
			info=new Label{Location=new Point(16,box.Bottom+8), Size=new Size(528,Font.Height*2+6),
				BackColor=Theme.Bg, UseMnemonic=false, AutoEllipsis=true};

			Button ok=new Button{Text="OK", DialogResult=DialogResult.OK,
				FlatStyle=FlatStyle.Flat, BackColor=Theme.Bg, ForeColor=Theme.Text,
				Size=new Size(100,30)};
			Button cancel=new Button{Text=L.T("キャンセル","Cancel"),
				DialogResult=DialogResult.Cancel, FlatStyle=FlatStyle.Flat,
				BackColor=Theme.Bg, ForeColor=Theme.Text, Size=new Size(110,30)};
			foreach(Button b in new[]{ok,cancel}){ b.FlatAppearance.BorderColor=Theme.Border; Ui.Fit(b,b.Width); }

			ok.Top=cancel.Top=info.Bottom+8;
			Ui.FlowRight(560-16,8,ok,cancel);
			Controls.AddRange(new Control[]{box, info, ok, cancel});
			// No AcceptButton is set, so Enter stays in the editor and starts a new line, while
			// Esc cancels.
			CancelButton=cancel;
			ClientSize=new Size(560, ok.Bottom+14);

			box.TextChanged+=delegate{ Check(); };
			Shown+=delegate{ box.Focus(); box.SelectionStart=box.TextLength; };
			// The initial run makes the status line match the text passed in before any typing.
			Check();
		}

		// CRLF back to LF.
		public string Result { get { return box.Text.Replace("\r\n","\n"); } }

		void Check()
		{
			List<string> problems=new List<string>();
			int n=Keywords.Parse(Result, problems).Count;
			if(problems.Count>0)
			{
				// With three problems, this shows the first one followed by "(+2 more)".
				info.Text=problems[0]+(problems.Count>1?L.F("（ほか {0} 件）"," (+{0} more)",problems.Count-1):"");
				info.ForeColor=Theme.Err;
			}
			else
			{
				info.Text=L.F("{0} 個の言葉を強調します","{0} words will be highlighted",n);
				info.ForeColor=Theme.Ok;
			}
		}
	}
}
