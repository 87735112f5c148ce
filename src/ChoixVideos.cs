using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
internal sealed class GearHit : TitleHit
{
	public GearHit()
	{
		Text = string.Empty;
		AccessibleName = "Paramètres";
		AccessibleRole = AccessibleRole.PushButton;
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
	}

	protected override void OnForeColorChanged(EventArgs e)
	{
		base.OnForeColorChanged(e);
		// Repaint so a colour change, such as on hover, shows at once.
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics graphics = e.Graphics;
		graphics.Clear(BackColor);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		float rExt = Math.Min(Width, Height) * 0.66f;
		// Chemin receives half of 0.66 * min(Width, Height). Example for a 24 px box: tip 7.92,
		// root 5.86, hole 2.69.
		using (GraphicsPath path = Chemin(Width / 2f, Height / 2f, rExt / 2f))
		{
			using (SolidBrush brush = new SolidBrush(ForeColor))
			{
				graphics.FillPath(brush, path);
			}
		}
	}

	/// <summary>
	/// 8-tooth gear outline with a centre hole. FillMode.Alternate turns the inner ellipse into a
	/// hole.
	/// </summary>
	public static GraphicsPath Chemin(float cx, float cy, float rExt)
	{
		float r = rExt * 0.74f;
		float r2 = rExt * 0.20f;
		float radius = rExt * 0.34f;
		List<PointF> list = new List<PointF>();
		for (int i = 0; i < 8; i++)
		{
			double angle = i * 2.0 * Math.PI / 8.0;
			// The half-angles come from asin(r2 / radius), so each tooth is 2 * r2 wide at both
			// the root and the tip and its sides are parallel. This requires r2 < r, which holds:
			// 0.20 < 0.74.
			double demiDentExt = Math.Asin((double)r2 / rExt);
			double demiDentInt = Math.Asin((double)r2 / r);
			list.Add(Polar(cx, cy, r, angle - demiDentInt));
			list.Add(Polar(cx, cy, rExt, angle - demiDentExt));
			list.Add(Polar(cx, cy, rExt, angle + demiDentExt));
			list.Add(Polar(cx, cy, r, angle + demiDentInt));
			double finCreux = (i + 1) * 2.0 * Math.PI / 8.0 - demiDentInt;
			// Three intermediate points split the root arc between teeth into 4 chords.
			for (int j = 1; j <= 3; j++)
			{
				list.Add(Polar(cx, cy, r, angle + demiDentInt + (finCreux - angle - demiDentInt) * j / 4.0));
			}
		}
		GraphicsPath graphicsPath = new GraphicsPath(FillMode.Alternate);
		graphicsPath.AddPolygon(list.ToArray());
		graphicsPath.AddEllipse(cx - radius, cy - radius, 2f * radius, 2f * radius);
		return graphicsPath;
	}

	private static PointF Polar(float cx, float cy, float r, double a)
	{
		return new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
	}
}
internal sealed class PairingForm : Form
{
	private readonly TextBox _box;

	public string Token => _box.Text;

	public PairingForm()
	{
		Marque.Iconiser(this);
		Text = "Associer ce poste";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(Dpi.S(360), Dpi.S(150));
		Font = Dpi.Font("Segoe UI", 9f);
		Dpi.Suivre(this);
		ShowInTaskbar = true;
		TopMost = true;
		Label label = new Label();
		label.Text = "Collez le jeton d’association de ce poste, puis validez. Il sera enregistré de façon chiffrée sur ce compte Windows.";
		label.Location = new Point(Dpi.S(12), Dpi.S(12));
		label.Size = new Size(Dpi.S(336), Dpi.S(48));
		Controls.Add(label);
		_box = new TextBox();
		// The token is masked while typing. Token is meant to be read after the dialog closes with
		// OK.
		_box.UseSystemPasswordChar = true;
		_box.Location = new Point(Dpi.S(12), Dpi.S(66));
		_box.Size = new Size(Dpi.S(336), Dpi.S(24));
		Controls.Add(_box);
		Button associer = new Button();
		associer.Text = "Associer";
		associer.DialogResult = DialogResult.OK;
		associer.Location = new Point(Dpi.S(172), Dpi.S(108));
		associer.Size = new Size(Dpi.S(86), Dpi.S(26));
		Controls.Add(associer);
		Button annuler = new Button();
		annuler.Text = "Annuler";
		annuler.DialogResult = DialogResult.Cancel;
		annuler.Location = new Point(Dpi.S(262), Dpi.S(108));
		annuler.Size = new Size(Dpi.S(86), Dpi.S(26));
		Controls.Add(annuler);
		// Enter confirms and Esc cancels.
		AcceptButton = associer;
		CancelButton = annuler;
	}
}
internal sealed class DragPayload
{
	public string Kind;

	public int Index;

	public VideoInfo Video;
}
internal sealed class SlotBox : Panel
{
	public int Index;

	public string Zone;

	public VideoInfo Video;

	private readonly Label _title;

	private readonly Label _clear;

	private Point _dragStart;

	public event EventHandler ClearRequested;

	public event EventHandler<DragPayload> Dropped;

	public SlotBox()
	{
		BackColor = Theme.SlotEmpty;
		BorderStyle = BorderStyle.FixedSingle;
		AllowDrop = true;
		Height = Dpi.S(36);
		_title = new Label();
		_title.AutoEllipsis = true;
		_title.Dock = DockStyle.Fill;
		_title.TextAlign = ContentAlignment.MiddleLeft;
		_title.Padding = new Padding(Dpi.S(8), 0, Dpi.S(22), 0);
		_title.ForeColor = Theme.Fiche;
		_clear = new Label();
		_clear.Text = "×";
		_clear.TextAlign = ContentAlignment.MiddleCenter;
		_clear.Size = new Size(Dpi.S(20), Dpi.S(20));
		_clear.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_clear.ForeColor = Theme.TitleMuted;
		_clear.Cursor = Cursors.Hand;
		_clear.Visible = false;
		// Added before the docked title so the × stays above it in z-order.
		Controls.Add(_clear);
		Controls.Add(_title);
		_clear.Click += delegate
		{
			if (this.ClearRequested != null)
			{
				this.ClearRequested(this, EventArgs.Empty);
			}
		};
		MouseDown += BeginDrag;
		// The title fills the panel, so it needs the same mouse and drag handlers or it would
		// swallow them.
		_title.MouseDown += BeginDrag;
		MouseMove += MoveDrag;
		_title.MouseMove += MoveDrag;
		DragEnter += OnEnter;
		DragDrop += OnDrop;
		_title.AllowDrop = true;
		_title.DragEnter += OnEnter;
		_title.DragDrop += OnDrop;
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		// OnResize already fires while Height is set in the constructor, before _clear exists.
		if (_clear != null)
		{
			_clear.Location = new Point(Width - Dpi.S(22), (Height - Dpi.S(20)) / 2);
		}
	}

	public void SetVideo(VideoInfo v, int index, string zone)
	{
		Video = v;
		Index = index;
		Zone = zone;
		if (v == null)
		{
			_title.Text = "Emplacement " + (index + 1);
			_title.ForeColor = Theme.SlotDash;
			_clear.Visible = false;
			BackColor = Theme.SlotEmpty;
		}
		else
		{
			_title.Text = v.Label();
			_title.ForeColor = (v.Disponible ? Theme.Name : Theme.BtnDisabledFg);
			_clear.Visible = true;
			BackColor = Color.White;
		}
	}

	private void BeginDrag(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Right)
		{
			// A right click clears only a filled slot.
			if (Video != null && this.ClearRequested != null)
			{
				this.ClearRequested(this, EventArgs.Empty);
			}
		}
		else if (e.Button == MouseButtons.Left)
		{
			_dragStart = e.Location;
		}
	}

	private void MoveDrag(object sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Left || Video == null || (Math.Abs(e.X - _dragStart.X) < 4 && Math.Abs(e.Y - _dragStart.Y) < 4))
		{
			return;
		}
		DragPayload dragPayload = new DragPayload();
		dragPayload.Kind = Zone;
		dragPayload.Index = Index;
		dragPayload.Video = Video;
		DoDragDrop(dragPayload, DragDropEffects.Move);
	}

	private void OnEnter(object sender, DragEventArgs e)
	{
		e.Effect = (e.Data.GetDataPresent(typeof(DragPayload)) ? DragDropEffects.Move : DragDropEffects.None);
	}

	private void OnDrop(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(typeof(DragPayload)))
		{
			DragPayload p = (DragPayload)e.Data.GetData(typeof(DragPayload));
			if (this.Dropped != null)
			{
				this.Dropped(this, p);
			}
		}
	}
}
internal sealed class ChoixVideos : Panel
{
	private readonly Panel _liste;

	private readonly Label _vide;

	private readonly int _slotH;

	private readonly int _gap;

	private Point _dragStart;

	private bool _charge;

	private readonly VideoButton[] _direct = new VideoButton[6];

	private readonly VideoButton[] _etendu = new VideoButton[10];

	private readonly List<VideoButton> _tuiles = new List<VideoButton>();

	private List<VideoInfo> _catalogue = new List<VideoInfo>();

	private VideoInfo[] _d = new VideoInfo[6];

	private VideoInfo[] _e = new VideoInfo[10];

	public bool Modifie;

	public readonly Label Msg;

	public bool Recu { get; private set; }

	public ChoixVideos(int listW, int slotW, int slotH, int gap, bool avecMsg)
	{
		_slotH = slotH;
		_gap = gap;
		int xCases = listW + 20;
		int pas = slotH + gap;
		int yDirect = 24;
		// Layout is in logical units, scaled by Dpi.S when placed. Example with slotH 36 and gap
		// 6: pas 42, extended title at 156, extended grid at 180, end at 390.
		int yTitreEtendu = yDirect + 3 * pas + 6;
		int yEtendu = yTitreEtendu + 24;
		int yFin = yEtendu + 5 * pas;
		Size = new Size(Dpi.S(xCases + 2 * slotW + gap), Dpi.S(yFin + (avecMsg ? 36 : 0)));
		Titre("Vidéos de la spécialité", 0, 0, listW);
		_liste = new Panel();
		_liste.Location = new Point(0, Dpi.S(yDirect));
		// Height is already scaled, so only the offsets go through Dpi.S.
		_liste.Size = new Size(Dpi.S(listW), Height - Dpi.S(yDirect) - (avecMsg ? Dpi.S(4) : 0));
		_liste.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
		_liste.AutoScroll = true;
		_liste.BackColor = Color.FromArgb(240, 245, 250);
		_liste.Padding = new Padding(Dpi.S(6));
		_liste.AllowDrop = true;
		_liste.DragEnter += SurEntree;
		_liste.DragDrop += SurDepotListe;
		Controls.Add(_liste);
		_vide = new Label();
		_vide.ForeColor = Style2.Line;
		_vide.BackColor = _liste.BackColor;
		_vide.TextAlign = ContentAlignment.MiddleCenter;
		_vide.Bounds = new Rectangle(Dpi.S(8), Dpi.S(12), _liste.Width - Dpi.S(16), Dpi.S(90));
		_vide.AllowDrop = true;
		_vide.DragEnter += SurEntree;
		_vide.DragDrop += SurDepotListe;
		_liste.Controls.Add(_vide);
		Titre("En direct (6 boutons toujours visibles)", xCases, 0, 2 * slotW + gap);
		for (int i = 0; i < 6; i++)
		{
			// i % 2 gives the column and i / 2 gives the row: 6 slots in 3 rows, 10 in 5 rows.
			_direct[i] = Emplacement("D", i, new Rectangle(xCases + i % 2 * (slotW + gap), yDirect + i / 2 * pas, slotW, slotH));
		}
		Titre("Vue agrandie (10 boutons)", xCases, yTitreEtendu, 2 * slotW + gap);
		for (int j = 0; j < 10; j++)
		{
			_etendu[j] = Emplacement("E", j, new Rectangle(xCases + j % 2 * (slotW + gap), yEtendu + j / 2 * pas, slotW, slotH));
		}
		Msg = new Label();
		Msg.ForeColor = Theme.StatusErr;
		Msg.Location = new Point(Dpi.S(xCases), Dpi.S(yFin + 4));
		Msg.Size = new Size(Dpi.S(2 * slotW + gap), avecMsg ? Dpi.S(30) : 0);
		Msg.Visible = avecMsg;
		Controls.Add(Msg);
	}

	private void Titre(string t, int x, int y, int w)
	{
		Label label = new Label();
		label.Text = t;
		label.Font = Dpi.Font("Segoe UI", 9.5f, FontStyle.Bold);
		label.ForeColor = Style2.Name;
		label.Location = new Point(Dpi.S(x), Dpi.S(y));
		label.Size = new Size(Dpi.S(w), Dpi.S(20));
		label.AutoEllipsis = true;
		Controls.Add(label);
	}

	private VideoButton Emplacement(string zone, int idx, Rectangle r)
	{
		VideoButton b = VideoButton.PourDialogue();
		b.Bounds = new Rectangle(Dpi.S(r.X), Dpi.S(r.Y), Dpi.S(r.Width), Dpi.S(r.Height));
		b.AllowDrop = true;
		b.SousTitreBientot = "À venir";
		b.MouseDown += delegate(object s, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				Retirer(zone, idx);
			}
			else
			{
				_dragStart = e.Location;
			}
		};
		b.MouseUp += delegate(object s, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left && b.Croix && b.ZoneCroix.Contains(e.Location))
			{
				Retirer(zone, idx);
			}
		};
		b.MouseMove += delegate(object s, MouseEventArgs e)
		{
			// Read the slot's video at move time. The closure captures only zone and idx, and the
			// slot's content changes.
			VideoInfo video = ((zone == "D") ? _d[idx] : _e[idx]);
			// A drag starts only after 4 px of movement, and never when the press began on the
			// cross, so a click on the cross removes the video without dragging it.
			if (e.Button == MouseButtons.Left && video != null && (Math.Abs(e.X - _dragStart.X) >= 4 || Math.Abs(e.Y - _dragStart.Y) >= 4) && !b.ZoneCroix.Contains(_dragStart))
			{
				DragPayload dragPayload = new DragPayload();
				dragPayload.Kind = zone;
				dragPayload.Index = idx;
				dragPayload.Video = video;
				b.DoDragDrop(dragPayload, DragDropEffects.Move);
			}
		};
		b.DragEnter += SurEntree;
		b.DragDrop += delegate(object s, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(DragPayload)))
			{
				DropOn(zone, idx, (DragPayload)e.Data.GetData(typeof(DragPayload)));
			}
		};
		Controls.Add(b);
		return b;
	}

	private static void SurEntree(object sender, DragEventArgs e)
	{
		e.Effect = (e.Data.GetDataPresent(typeof(DragPayload)) ? DragDropEffects.Move : DragDropEffects.None);
	}

	private void SurDepotListe(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(typeof(DragPayload)))
		{
			DragPayload dragPayload = (DragPayload)e.Data.GetData(typeof(DragPayload));
			if (dragPayload.Kind == "D" || dragPayload.Kind == "E")
			{
				// Dropping a slot onto the list empties that slot. Catalogue drags ("C") are
				// ignored here.
				Retirer(dragPayload.Kind, dragPayload.Index);
			}
		}
	}

	public void Charger(BoutonsConfig cfg)
	{
		Recu = cfg != null && cfg.Ok;
		_vide.Tag = (cfg != null && !cfg.Ok) ? ("Liste non reçue : " + Messages.ApiError(cfg.Http, cfg.Error) + "\r\nFermez puis rouvrez cette fenêtre.") : null;
		_catalogue = new List<VideoInfo>();
		if (cfg != null && cfg.Catalogue != null)
		{
			foreach (VideoInfo videoInfo in cfg.Catalogue)
			{
				// Clones are kept so that editing slots never changes the objects held by cfg.
				_catalogue.Add(videoInfo.Clone());
			}
		}
		for (int j = 0; j < 6; j++)
		{
			_d[j] = ((cfg != null && cfg.Direct != null && j < cfg.Direct.Length && cfg.Direct[j] != null) ? cfg.Direct[j].Clone() : null);
		}
		for (int k = 0; k < 10; k++)
		{
			_e[k] = ((cfg != null && cfg.Etendu != null && k < cfg.Etendu.Length && cfg.Etendu[k] != null) ? cfg.Etendu[k].Clone() : null);
		}
		// Load with _charge false so RefreshUi does not raise Modifie; the user's edits after this
		// point do.
		_charge = false;
		RefreshUi();
		_charge = true;
		Modifie = false;
	}

	/// <summary>
	/// Always 6 entries, with null for an empty slot.
	/// </summary>
	public string[] Direct()
	{
		string[] array = new string[6];
		for (int i = 0; i < 6; i++)
		{
			array[i] = ((_d[i] != null) ? _d[i].Slug : null);
		}
		return array;
	}

	public string[] Etendu()
	{
		string[] array = new string[10];
		for (int i = 0; i < 10; i++)
		{
			array[i] = ((_e[i] != null) ? _e[i].Slug : null);
		}
		return array;
	}

	public int NonPlacees
	{
		get
		{
			int n = 0;
			foreach (VideoInfo item in _catalogue)
			{
				if (!IsPlaced(item.Slug))
				{
					n++;
				}
			}
			return n;
		}
	}

	private bool IsPlaced(string slug)
	{
		// A null or empty slug never counts as placed, so such catalogue entries always stay in
		// the list.
		if (string.IsNullOrEmpty(slug))
		{
			return false;
		}
		for (int i = 0; i < 6; i++)
		{
			if (_d[i] != null && _d[i].Slug == slug)
			{
				return true;
			}
		}
		for (int j = 0; j < 10; j++)
		{
			if (_e[j] != null && _e[j].Slug == slug)
			{
				return true;
			}
		}
		return false;
	}

	private static void Montrer(VideoButton b, VideoInfo v)
	{
		b.Tag = v;
		b.Vide = v == null;
		b.Croix = v != null;
		string text = ((v == null) ? string.Empty : (string.IsNullOrEmpty(v.Titre) ? v.Slug : v.Titre));
		// A non-breaking hyphen keeps titles from wrapping at a hyphen. The icon is chosen from
		// the unmodified text.
		b.Text = (text ?? string.Empty).Replace("-", "‑");
		b.Bientot = v != null && !v.Disponible;
		b.Icone = Icones.Pour(text);
		b.Cursor = ((v == null) ? Cursors.Default : Cursors.Hand);
		b.Invalidate();
	}

	private void RefreshUi()
	{
		if (_charge)
		{
			Modifie = true;
		}
		for (int i = 0; i < 6; i++)
		{
			Montrer(_direct[i], _d[i]);
		}
		for (int j = 0; j < 10; j++)
		{
			Montrer(_etendu[j], _e[j]);
		}
		_liste.SuspendLayout();
		foreach (VideoButton tuile in _tuiles)
		{
			_liste.Controls.Remove(tuile);
			tuile.Dispose();
		}
		_tuiles.Clear();
		List<VideoInfo> list = new List<VideoInfo>();
		foreach (VideoInfo item in _catalogue)
		{
			if (!IsPlaced(item.Slug))
			{
				list.Add(item);
			}
		}
		int pas = Dpi.S(_slotH + _gap);
		int hauteur = Dpi.S(6) + list.Count * pas;
		// Leave room for the vertical scrollbar once the tiles are taller than the list. Example
		// at 100 % with slotH 36 and gap 6: pas 42, so 10 tiles need 6 + 420 = 426 px.
		int width = _liste.Width - Dpi.S(12) - ((hauteur > _liste.Height) ? SystemInformation.VerticalScrollBarWidth : 0);
		// Reset the scroll offset first: in a scrolled panel, Bounds are relative to the current
		// scroll position, so tiles placed at k * pas would be shifted.
		_liste.AutoScrollPosition = Point.Empty;
		for (int k = 0; k < list.Count; k++)
		{
			VideoInfo v = list[k];
			VideoButton b = VideoButton.PourDialogue();
			b.SousTitreBientot = "À venir";
			Montrer(b, v);
			// Catalogue tiles have no cross. They can only be dragged out, as Kind "C" with Index
			// -1.
			b.Croix = false;
			b.Bounds = new Rectangle(Dpi.S(6), Dpi.S(6) + k * pas, width, Dpi.S(_slotH));
			b.AllowDrop = true;
			b.DragEnter += SurEntree;
			b.DragDrop += SurDepotListe;
			b.MouseDown += delegate(object s, MouseEventArgs e)
			{
				_dragStart = e.Location;
			};
			b.MouseMove += delegate(object s, MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left && (Math.Abs(e.X - _dragStart.X) >= 4 || Math.Abs(e.Y - _dragStart.Y) >= 4))
				{
					DragPayload dragPayload = new DragPayload();
					dragPayload.Kind = "C";
					dragPayload.Index = -1;
					dragPayload.Video = v;
					b.DoDragDrop(dragPayload, DragDropEffects.Move);
				}
			};
			_tuiles.Add(b);
			_liste.Controls.Add(b);
		}
		// Message precedence: a load error first, then an empty catalogue, then "all placed". With
		// no message the label is hidden.
		string text = _vide.Tag as string;
		if (text == null && _catalogue.Count == 0)
		{
			text = "Aucune vidéo pour votre spécialité pour le moment.";
		}
		else if (text == null && list.Count == 0)
		{
			text = "Toutes les vidéos sont placées.\r\nGlissez-en une ici pour la retirer.";
		}
		_vide.Text = text ?? string.Empty;
		_vide.Visible = text != null;
		_liste.ResumeLayout();
	}

	private void Retirer(string zone, int index)
	{
		if (zone == "D" && index >= 0 && index < 6)
		{
			_d[index] = null;
		}
		if (zone == "E" && index >= 0 && index < 10)
		{
			_e[index] = null;
		}
		RefreshUi();
	}

	private void RemoveSlug(string slug)
	{
		for (int i = 0; i < 6; i++)
		{
			if (_d[i] != null && _d[i].Slug == slug)
			{
				_d[i] = null;
			}
		}
		for (int j = 0; j < 10; j++)
		{
			if (_e[j] != null && _e[j].Slug == slug)
			{
				_e[j] = null;
			}
		}
	}

	private void DropOn(string zone, int index, DragPayload p)
	{
		if (p != null && p.Video != null)
		{
			VideoInfo videoInfo = p.Video.Clone();
			// Read the target's current video before any change: a slot-to-slot drag puts it back
			// into the source slot, so the two slots swap (an empty target leaves the source
			// empty).
			VideoInfo remplacee = ((zone == "D") ? _d[index] : _e[index]);
			if (p.Kind == "C")
			{
				// A catalogue drop first clears every slot holding the same slug, so a video never
				// sits in two slots; the target slot is then overwritten below.
				RemoveSlug(videoInfo.Slug);
			}
			else if (p.Kind == "D" || p.Kind == "E")
			{
				if (p.Kind == zone && p.Index == index)
				{
					// Dropping a slot onto itself returns before RefreshUi, so Modifie is not set.
					return;
				}
				if (p.Kind == "D")
				{
					_d[p.Index] = remplacee;
				}
				else
				{
					_e[p.Index] = remplacee;
				}
			}
			if (zone == "D")
			{
				_d[index] = videoInfo;
			}
			else
			{
				_e[index] = videoInfo;
			}
			RefreshUi();
		}
	}

	public void Deposer(string zone, int index, VideoInfo v, string depuis, int depuisIndex)
	{
		DragPayload p = new DragPayload
		{
			Kind = depuis,
			Index = depuisIndex,
			Video = v
		};
		DropOn(zone, index, p);
	}

	public void RetirerDe(string zone, int index)
	{
		Retirer(zone, index);
	}

	/// <summary>
	/// Slugs of the tiles shown, i.e. the unplaced videos in catalogue order.
	/// </summary>
	public string[] Liste()
	{
		List<string> list = new List<string>();
		foreach (VideoButton tuile in _tuiles)
		{
			VideoInfo videoInfo = tuile.Tag as VideoInfo;
			if (videoInfo != null)
			{
				list.Add(videoInfo.Slug);
			}
		}
		return list.ToArray();
	}
}
