/*
 * Shows a dialog that lists a fixed catalogue of audibles as owner-drawn cards in a scrolling flow
 * panel. Clicking a card stores it in _selectedItem, plays a preview sound, enables the send
 * button and repaints the cards. Each card's Paint handler reads _selectedItem to pick its
 * selected, hovered or plain style, so that field is the state all cards share. Pressing send, or
 * double-clicking a card, passes the item to the callback given to the constructor and closes the
 * dialog.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

namespace GalriTro
{
    public class AudibleItem
    {
        public string Id { get; set; }= "";
        public string Title { get; set; }= "";
        public string Quote { get; set; }= "";
        public string Icon { get; set; }= "";
        public Color ThemeColor { get; set; }
    }

    public class AudiblesModal : Form
    {
        /// <summary>
        /// Static catalogue shared by every dialog instance. SelectCard passes Id to
        /// SoundHelper.PlayAudible for the preview, and the card painter uses ThemeColor for both
        /// the icon tile and its glyph.
        /// </summary>
        public static readonly List<AudibleItem> AllAudibles = new List<AudibleItem>
        {
            new AudibleItem { Id = "fanfare",      Title = "Ta-da! Fanfare",    Quote = "Iar câștigătorul este... TU!",  Icon = Icons.Sparkle,    ThemeColor = Color.FromArgb(245, 158, 11) },
            new AudibleItem { Id = "applause",     Title = "Aplauze în picioare", Quote = "Bravo! Bravo! Excepțional!", Icon = Icons.Like,       ThemeColor = Color.FromArgb(16, 185, 129) },
            new AudibleItem { Id = "knock_knock",  Title = "Toc toc!",          Quote = "Toc toc! E cineva acasă?",      Icon = Icons.Door,      ThemeColor = Color.FromArgb(217, 119, 6) },
            new AudibleItem { Id = "big_kiss",     Title = "Sărut enorm",       Quote = "Mu! Îți trimit un sărut gigant!", Icon = Icons.Heart,   ThemeColor = Color.FromArgb(236, 72, 153) },
            new AudibleItem { Id = "laughing_baby", Title = "Bebe care râde",   Quote = "Hahaha! Hihihihi!",             Icon = Icons.Smiley,    ThemeColor = Color.FromArgb(59, 130, 246) },
            new AudibleItem { Id = "rock_on",      Title = "Rulă rock!",        Quote = "Metal curat să te tai!",        Icon = Icons.Headphones,ThemeColor = Color.FromArgb(168, 85, 247) }
        };

        private readonly Action<AudibleItem> _onAudibleSelected;
        /// <summary>
        /// Stays null until the first card click. The send handler checks it before invoking the
        /// callback.
        /// </summary>
        private AudibleItem _selectedItem;
        /// <summary>
        /// Kept as a field because SelectCard enables it after construction.
        /// </summary>
        private IconButton _btnSend;

        public AudiblesModal(Action<AudibleItem> onAudibleSelected)
        {
            _onAudibleSelected = onAudibleSelected;
            // Builds the whole UI inside the constructor, so _btnSend exists before any card can
            // be clicked.
            InitializeUi();
        }

        private void InitializeUi()
        {
            Text = "Trimite un Audible - HEY! Bubu";
            Size = new Size(500, 480);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.BgDark;
            ForeColor = Theme.TextWhite;
            DoubleBuffered = true;

            try 
            { 
                // Looks for icon.ico next to the executable. Any failure is recorded through
                // Caught.Note, and the form keeps its default icon.
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(icoPath)) Icon = new Icon(icoPath);
            }
            catch (Exception ex) { Caught.Note("AudiblesModal.cs:56", ex); }

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.BgCard };
            Theme.EnableDoubleBuffering(pnlTop);
            pnlTop.Paint += (s, e) =>
            {
                var g = e.Graphics;
                Theme.SetHighQuality(g);
                using (var fntIcon = Icons.IconFontOf(15f))
                using (var brPurple = new SolidBrush(Theme.PurpleLight))
                    g.DrawString(Icons.Headphones, fntIcon, brPurple, 22, 16);

                using (var fntTitle = new Font("Segoe UI", 12f, FontStyle.Bold))
                using (var brWhite = new SolidBrush(Theme.TextWhite))
                    g.DrawString("Alege un Audible Retro", fntTitle, brWhite, 48, 14);

                using (var fntSub = new Font("Segoe UI", 8.5f))
                using (var brMuted = new SolidBrush(Theme.TextSecondary))
                    g.DrawString("Trimite o animație sonoră amuzantă pe care o va auzi și prietenul tău!", fntSub, brMuted, 24, 40);

                // The separator is drawn at Height - 1 so it stays inside the panel's paintable
                // area.
                using (var pen = new Pen(Theme.BorderSubtle))
                    g.DrawLine(pen, 0, pnlTop.Height - 1, pnlTop.Width, pnlTop.Height - 1);
            };

            var (scrollPanel, flowPanel) = Design.ScrollColumn(Theme.BgDark,
                new Padding(16, 12, 16, 12), FlowDirection.LeftToRight);

            foreach (var item in AllAudibles)
            {
                var pnlCard = CreateAudibleCard(item);
                flowPanel.Controls.Add(pnlCard);
            }

            var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.BgCard };
            Theme.EnableDoubleBuffering(pnlBottom);
            pnlBottom.Paint += (s, e) =>
            {
                using var pen = new Pen(Theme.BorderSubtle);
                e.Graphics.DrawLine(pen, 0, 0, pnlBottom.Width, 0);
            };

            _btnSend = IconButton.CreatePrimary(Icons.Send, "Trimite Audible", 150, 36);
            // Positions are computed from ClientSize at construction time. Send ends at
            // ClientSize.Width - 20 (-170 + 150), and Cancel spans -275 to -180, which leaves a 10
            // px gap before Send.
            _btnSend.Location = new Point(ClientSize.Width - 170, 12);
            // Starts disabled and is enabled only by SelectCard once a card has been chosen.
            _btnSend.Enabled = false;
            _btnSend.Click += (_, __) =>
            {
                if (_selectedItem != null)
                {
                    _onAudibleSelected(_selectedItem);
                    Close();
                }
            };

            var btnCancel = IconButton.Create(Icons.Close, "Anulează", 95, 36, false);
            btnCancel.CustomBg = Theme.BgCardInput;
            btnCancel.Location = new Point(ClientSize.Width - 275, 12);
            btnCancel.Click += (_, __) => Close();

            pnlBottom.Controls.Add(_btnSend);
            pnlBottom.Controls.Add(btnCancel);

            // Docking is laid out in reverse order of addition. Because the scroll panel is added
            // first, it is placed after the two edge-docked panels have claimed their top and
            // bottom strips.
            Controls.Add(scrollPanel);
            Controls.Add(pnlTop);
            Controls.Add(pnlBottom);
        }

        private Panel CreateAudibleCard(AudibleItem item)
        {
            var pnl = new Panel
            {
                Size = new Size(224, 88),
                Margin = new Padding(6),
                BackColor = Theme.BgCardInput,
                Cursor = Cursors.Hand
            };
            Theme.EnableDoubleBuffering(pnl);

            // Each card's closure captures its own hover flag, so hovering one card never affects
            // another.
            bool isHovered = false;
            pnl.MouseEnter += (_, __) => { isHovered = true; pnl.Invalidate(); };
            pnl.MouseLeave += (_, __) => { isHovered = false; pnl.Invalidate(); };
            pnl.Click += (_, __) => SelectCard(item);
            
            // A double-click selects the card, then sends it immediately, skipping the send
            // button.
            pnl.DoubleClick += (_, __) => 
            {
                SelectCard(item);
                _onAudibleSelected(item);
                Close();
            };

            pnl.Paint += (s, e) =>
            {
                var g = e.Graphics;
                Theme.SetHighQuality(g);
                // The rectangle is one pixel smaller than the panel so the right and bottom border
                // strokes are not clipped.
                var rect = new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1);

                // Compares by Id rather than by reference, which works because every catalogue
                // entry has a distinct Id.
                bool selected = _selectedItem?.Id == item.Id;
                if (selected)
                {
                    // The selected state uses the purple tint at alpha 45 with a 2 px light
                    // border. The hover state below uses the same tint at alpha 20 with a thinner
                    // border.
                    using (var br = new SolidBrush(Color.FromArgb(45, 124, 58, 237)))
                    {
                        Theme.FillRoundedRect(g, br, rect, 12);
                        using (var pen = new Pen(Theme.PurpleLight, 2f))
                            Theme.DrawRoundedRect(g, pen, rect, 12);
                    }
                }
                else if (isHovered)
                {
                    using (var br = new SolidBrush(Color.FromArgb(20, 124, 58, 237)))
                    {
                        Theme.FillRoundedRect(g, br, rect, 12);
                        using (var pen = new Pen(Theme.BorderLight, 1.2f))
                            Theme.DrawRoundedRect(g, pen, rect, 12);
                    }
                }
                else
                {
                    using (var br = new SolidBrush(Theme.BgCardInput))
                    {
                        Theme.FillRoundedRect(g, br, rect, 12);
                        using (var pen = new Pen(Theme.BorderSubtle, 1f))
                            Theme.DrawRoundedRect(g, pen, rect, 12);
                    }
                }

                var iconRect = new Rectangle(12, 18, 38, 38);
                // The icon tile is the item's own color at alpha 35 of 255, with the glyph drawn
                // over it at full opacity.
                using (var brTheme = new SolidBrush(Color.FromArgb(35, item.ThemeColor)))
                    Theme.FillRoundedRect(g, brTheme, iconRect, 8);

                using (var fntIcon = Icons.IconFontOf(18f))
                using (var brIcon = new SolidBrush(item.ThemeColor))
                using (var sfIcon = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(item.Icon, fntIcon, brIcon, iconRect, sfIcon);

                using (var fntTitle = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                using (var brWhite = new SolidBrush(Theme.TextWhite))
                    g.DrawString(item.Title, fntTitle, brWhite, 58, 14);

                using (var fntQuote = new Font("Segoe UI", 8f, FontStyle.Italic))
                using (var brMuted = new SolidBrush(Theme.TextSecondary))
                using (var sfQuote = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                {
                    var quoteRect = new Rectangle(58, 36, 154, 44);
                    g.DrawString(item.Quote, fntQuote, brMuted, quoteRect, sfQuote);
                }
            };

            return pnl;
        }

        /// <summary>
        /// Called from both single and double clicks. It updates the shared selection before
        /// repainting so that every card's Paint handler sees the new value.
        /// </summary>
        private void SelectCard(AudibleItem item)
        {
            _selectedItem = item;
            _btnSend.Enabled = true;
            _btnSend.Invalidate();
            
            // Previzualizare sunet audible
            SoundHelper.PlayAudible(item.Id);
            
            // Repaint all cards panels
            Parent?.Invalidate(true);
            // Refresh invalidates the form and its child controls and redraws them at once, so the
            // previously selected card loses its highlight right away.
            this.Refresh();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Done here rather than in the constructor because the title-bar change needs the
            // native window handle, which only exists at this point.
            Theme.EnableDarkTitleBar(Handle);
        }
    }
}
