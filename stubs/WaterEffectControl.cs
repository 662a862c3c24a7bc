// Stand-in for the outside WaterEffectControl that the manager's banner uses. Written from
// Form1's calls alone: it draws ImageBitmap under spreading, fading ripples (two height maps
// stepped on a timer, each pixel drawn displaced by the local slope, drops where the mouse
// moves), at the resolution that Scale sets, and shows the still image while not Enabled.
namespace emailQManager
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	public class WaterEffectControl : System.Windows.Forms.Control
	{
		private Bitmap		m_oImageBitmap = null;
		private Bitmap		m_oFrame = null;
		private int[]		m_aSource = null;
		private int[]		m_aPixels = null;
		private int[]		m_aHeight = null;
		private int[]		m_aPreviousHeight = null;
		private int			m_nWidth = 0;
		private int			m_nHeight = 0;
		private int			m_nScale = 1;
		private bool		m_bEnabled = true;
		private Timer		m_oTimer;

		public WaterEffectControl()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.DoubleBuffer, true);

			m_oTimer = new Timer();
			m_oTimer.Interval = 40;
			m_oTimer.Tick += new EventHandler(this.Timer_Tick);
			m_oTimer.Enabled = true;
		}

		public Bitmap ImageBitmap
		{
			get { return m_oImageBitmap; }
			set { m_oImageBitmap = value; ResetMaps(); }
		}

		/// <summary>
		/// The size in pixels of one cell of the water: 1 ripples every pixel.
		/// </summary>
		public new int Scale
		{
			get { return m_nScale; }
			set { m_nScale = Math.Max(1, value); ResetMaps(); }
		}

		/// <summary>
		/// Switches the effect; the control keeps taking mouse clicks either way.
		/// </summary>
		public new bool Enabled
		{
			get { return m_bEnabled; }
			set
			{
				m_bEnabled = value;
				if(!m_bEnabled && m_aHeight != null)
				{
					Array.Clear(m_aHeight, 0, m_aHeight.Length);
					Array.Clear(m_aPreviousHeight, 0, m_aPreviousHeight.Length);
				}
				Invalidate();
			}
		}

		private void ResetMaps()
		{
			m_aHeight = null;
			if(m_oImageBitmap == null || Width <= 0 || Height <= 0)
				return;

			m_nWidth = Math.Max(3, Width / m_nScale);
			m_nHeight = Math.Max(3, Height / m_nScale);
			m_oFrame = new Bitmap(m_nWidth, m_nHeight, PixelFormat.Format32bppArgb);

			// The image is sampled once at the water's resolution.
			Bitmap oSource = new Bitmap(m_nWidth, m_nHeight, PixelFormat.Format32bppArgb);
			using(Graphics oGraphics = Graphics.FromImage(oSource))
				oGraphics.DrawImage(m_oImageBitmap, 0, 0, m_nWidth, m_nHeight);
			m_aSource = new int[m_nWidth * m_nHeight];
			BitmapData oData = oSource.LockBits(new Rectangle(0, 0, m_nWidth, m_nHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			Marshal.Copy(oData.Scan0, m_aSource, 0, m_aSource.Length);
			oSource.UnlockBits(oData);
			oSource.Dispose();

			m_aPixels = new int[m_aSource.Length];
			m_aPreviousHeight = new int[m_aSource.Length];
			m_aHeight = new int[m_aSource.Length];
			Invalidate();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			ResetMaps();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			Drop(e.X / m_nScale, e.Y / m_nScale, 400);
		}

		private void Drop(int nX, int nY, int nDepth)
		{
			if(!m_bEnabled || m_aHeight == null || nX < 1 || nY < 1 || nX >= m_nWidth - 1 || nY >= m_nHeight - 1)
				return;
			m_aHeight[nY * m_nWidth + nX] += nDepth;
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			if(!m_bEnabled || m_aHeight == null)
				return;

			// Each cell takes half the sum of its neighbours less its own older height, then
			// loses a little, so the ripples spread and fade.
			int[] aNext = m_aPreviousHeight;
			for(int nY = 1; nY < m_nHeight - 1; nY++)
				for(int nX = 1; nX < m_nWidth - 1; nX++)
				{
					int i = nY * m_nWidth + nX;
					int nValue = ((m_aHeight[i - 1] + m_aHeight[i + 1] + m_aHeight[i - m_nWidth] + m_aHeight[i + m_nWidth]) >> 1) - aNext[i];
					aNext[i] = nValue - (nValue >> 5);
				}
			m_aPreviousHeight = m_aHeight;
			m_aHeight = aNext;

			// Each pixel is drawn from the source pixel that the local slope bends it to.
			for(int nY = 0; nY < m_nHeight; nY++)
				for(int nX = 0; nX < m_nWidth; nX++)
				{
					int i = nY * m_nWidth + nX;
					int nDX = (nX > 0 && nX < m_nWidth - 1) ? (m_aHeight[i - 1] - m_aHeight[i + 1]) >> 3 : 0;
					int nDY = (nY > 0 && nY < m_nHeight - 1) ? (m_aHeight[i - m_nWidth] - m_aHeight[i + m_nWidth]) >> 3 : 0;
					int nSourceX = Math.Min(m_nWidth - 1, Math.Max(0, nX + nDX));
					int nSourceY = Math.Min(m_nHeight - 1, Math.Max(0, nY + nDY));
					m_aPixels[i] = m_aSource[nSourceY * m_nWidth + nSourceX];
				}

			BitmapData oData = m_oFrame.LockBits(new Rectangle(0, 0, m_nWidth, m_nHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			Marshal.Copy(m_aPixels, 0, oData.Scan0, m_aPixels.Length);
			m_oFrame.UnlockBits(oData);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if(m_oImageBitmap == null)
				return;

			e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
			if(m_bEnabled && m_aHeight != null)
				e.Graphics.DrawImage(m_oFrame, ClientRectangle);
			else
				e.Graphics.DrawImage(m_oImageBitmap, ClientRectangle);
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
				m_oTimer.Dispose();
			base.Dispose(disposing);
		}
	}
}
