/*
 * Shows a borderless confirmation window after license activation. The constructor places
 * fixed-position labels and one button, and OnPaint draws the gradient, frame and checkmark badge
 * behind them. Enter, Escape and a click all close it with DialogResult.OK.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace BudgetStudio
{
	public sealed class ActivationSuccessDialog : Form
	{
		public ActivationSuccessDialog()
		{
			Text = "Activering geslaagd - Budget Studio";
			ClientSize = new Size(600, 390);
			// With no border there is no title bar or close box, so the button is the only way
			// out, and the frame drawn in OnPaint marks the window edge.
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			Font = new Font("Segoe UI", 10f);
			BackColor = Color.FromArgb(8, 24, 43);
			ForeColor = Color.White;
			AutoScaleMode = AutoScaleMode.Dpi;
			DoubleBuffered = true;
			Padding = new Padding(1);

			var brand = new Label {
				Text = "BUDGET STUDIO",
				Left = 32,
				Top = 25,
				Width = 530,
				Height = 26,
				Font = new Font("Segoe UI", 10f, FontStyle.Bold),
				ForeColor = Color.FromArgb(69, 213, 247),
				BackColor = Color.Transparent
			};
			Controls.Add(brand);

			var title = new Label {
				Text = "Activering geslaagd",
				Left = 30,
				Top = 162,
				Width = 540,
				Height = 48,
				TextAlign = ContentAlignment.MiddleCenter,
				Font = new Font("Segoe UI", 25f, FontStyle.Bold),
				BackColor = Color.Transparent
			};
			Controls.Add(title);

			var body = new Label {
				Text = "Je licentie is actief.\nVeel plezier met Budget Studio!",
				Left = 40,
				Top = 218,
				Width = 520,
				Height = 60,
				TextAlign = ContentAlignment.MiddleCenter,
				Font = new Font("Segoe UI", 12f),
				ForeColor = Color.FromArgb(190, 213, 233),
				BackColor = Color.Transparent
			};
			Controls.Add(body);

			var continueButton = new Button {
				Text = "Verder met Budget Studio",
				Left = 145,
				Top = 305,
				Width = 310,
				Height = 48,
				FlatStyle = FlatStyle.Flat,
				BackColor = Color.FromArgb(22, 195, 235),
				ForeColor = Color.FromArgb(4, 23, 41),
				Font = new Font("Segoe UI", 11f, FontStyle.Bold),
				Cursor = Cursors.Hand,
				DialogResult = DialogResult.OK
			};
			continueButton.FlatAppearance.BorderSize = 0;
			continueButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(93, 225, 255);
			Controls.Add(continueButton);

			AcceptButton = continueButton;
			// Escape maps to the same OK button, so ShowDialog returns OK whichever way the dialog
			// is closed.
			CancelButton = continueButton;
			AccessibleName = "Activering geslaagd";
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// The gradient runs at 65 degrees from the lighter colour to the darker one and is
			// redrawn over the full client area on every paint.
			using (LinearGradientBrush bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(13, 45, 74), Color.FromArgb(6, 18, 34), 65f)) {
				g.FillRectangle(bg, ClientRectangle);
			}
			using (Pen frame = new Pen(Color.FromArgb(29, 132, 174))) {
				// Subtracting one keeps the right and bottom edges of the frame inside the client
				// area.
				g.DrawRectangle(frame, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
			}
			using (SolidBrush circle = new SolidBrush(Color.FromArgb(14, 76, 106))) {
				// The 74-pixel circle starts at x 263, so its centre is at 300, the middle of the
				// 600-wide window, above the title at y 162.
				g.FillEllipse(circle, 263, 72, 74, 74);
			}
			using (Pen circle = new Pen(Color.FromArgb(37, 197, 233), 2f)) {
				g.DrawEllipse(circle, 263, 72, 74, 74);
			}
			using (Pen check = new Pen(Color.FromArgb(64, 223, 246), 5f)) {
				check.StartCap = check.EndCap = LineCap.Round;
				g.DrawLines(check, new[] { new Point(281, 109), new Point(295, 122), new Point(319, 96) });
			}
			// The base call comes after the custom drawing, so Paint event handlers draw on top of
			// it.
			base.OnPaint(e);
		}
	}
}
