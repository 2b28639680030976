/*
 * Fetches emote pictures in the background, shrinks them to small premultiplied bitmaps and keeps
 * them in a bounded cache, while a custom grid cell lays out and paints mixed text and picture
 * parts with wrapping. The cell's Layout runs once in GetPreferredSize to measure row height and
 * again in Paint to draw. While painting it asks the cache for each picture; a miss starts a
 * download and returns null until the picture is ready. When a load ends, the cache repaints the
 * configured column, and on failure it also resizes rows, because a failed picture is then laid
 * out as its text. Load's awaits keep the caller's context, so when Get is called from painting,
 * its completion code runs on the UI thread that uses the unlocked cache.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace CylaVik.Reader {
internal sealed class InlineEmoteImages : IDisposable {
	/// <summary>
	/// 2 &lt;&lt; 20 is 2,097,152 bytes; it caps both the declared Content-Length and the bytes
	/// actually read.
	/// </summary>
	const int ByteLimit = 2 << 20;
	/// <summary>
	/// Retry is the time until which a failed URL is not fetched again; Access is a value from
	/// serial, and the lowest one marks the least recently used entry for eviction.
	/// </summary>
	sealed class Entry {
		internal Bitmap Image;
		internal bool Loading;
		internal DateTime Retry;
		internal long Access;
	}
	readonly DataGridView grid;
	readonly int column;
	readonly Dictionary<string,Entry> cache = new Dictionary<string,Entry>();
	readonly HttpClient http = new HttpClient(new HttpClientHandler {AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false});
	readonly CancellationTokenSource lifetime = new CancellationTokenSource();
	long serial;
	/// <summary>
	/// Number of loads in flight; Get starts no new load while four are running.
	/// </summary>
	int active;
	bool closed;
	internal InlineEmoteImages(DataGridView grid, int column = 2) {
		this.grid = grid;
		this.column = column;
	}
	/// <summary>
	/// True only for a settled failure still inside its back-off; once Retry passes, Layout treats
	/// the URL as a picture again and Get fetches it anew.
	/// </summary>
	internal bool Failed(string url) {
		Entry entry;
		return cache.TryGetValue(url, out entry) && !entry.Loading && entry.Image == null && entry.Retry > DateTime.UtcNow;
	}
	internal Bitmap Get(string url) {
		if(closed) return null;
		Entry entry;
		if(cache.TryGetValue(url, out entry)) {
			entry.Access = ++serial;
			// Returns the cached picture, or null while loading or backing off, without starting
			// another request.
			if(entry.Image != null || entry.Loading || entry.Retry > DateTime.UtcNow) return entry.Image;
		}
		// Over the concurrency cap nothing is recorded, so a later paint asks again.
		if(active >= 4) return null;
		if(entry == null) {
			// At 256 entries the non-loading entry with the lowest Access is removed and its
			// bitmap disposed; at most four entries are ever loading, so one is always available.
			if(cache.Count >= 256) {
				var old = cache.Where(p => !p.Value.Loading).OrderBy(p => p.Value.Access).First();
				cache.Remove(old.Key);
				if(old.Value.Image != null) old.Value.Image.Dispose();
			}
			entry = new Entry();
			cache.Add(url, entry);
		}
		entry.Access = ++serial;
		entry.Loading = true;
		++active;
		// Load is not awaited; null is returned now, and the column is invalidated when the load
		// finishes.
		Load(url, entry);
		return null;
	}
	async Task<byte[]> Bytes(string url, CancellationToken token) {
		string path, kind;
		// URLs that map to a bundled PNG asset are read from embedded resources instead of the
		// network.
		if((path = NicoSettings.AssetForUrl(url, out kind)) != null && kind == "image/png")
			return BrowserLiveWindow.Embedded("reader.nico." + path);
		// Redirects are followed by hand for at most four hops, and each target is checked with
		// InlineEmotes.ImageUrl first; an empty result ends the loop in the exception below.
		for(int redirect = 0; redirect < 4; ++redirect) {
			if(InlineEmotes.ImageUrl(url) == "") break;
			using(var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
				var status = (int)response.StatusCode;
				if(status >= 300 && status < 400 && response.Headers.Location != null) {
					// Location may be relative, so it is resolved against the current URL.
					url = new Uri(new Uri(url), response.Headers.Location).AbsoluteUri;
					continue;
				}
				if(!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > ByteLimit) break;
				// Disposing the response when the token fires stops a stalled stream read on
				// timeout or shutdown.
				using(token.Register(response.Dispose))
				using(var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
				using(var output = new MemoryStream()) {
					var buffer = new byte[8192];
					int read;
					while((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0) {
						// Counted while streaming, because Content-Length may be absent or wrong.
						if(output.Length + read > ByteLimit) throw new InvalidDataException();
						output.Write(buffer, 0, read);
					}
					return output.ToArray();
				}
			}
		}
		// Too many redirects, a failing status, an oversized length or a rejected URL all end
		// here, so Load records a failure.
		throw new InvalidDataException();
	}
	static Bitmap Thumbnail(byte[] bytes) {
		using(var input = new MemoryStream(bytes, false)) {
			var frame = BitmapFrame.Create(input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
			int width = frame.PixelWidth, height = frame.PixelHeight;
			// DelayCreation lets the size be checked before pixels are decoded; zero or over 2048
			// in either dimension is rejected.
			if(width < 1 || height < 1 || width > 2048 || height > 2048) throw new InvalidDataException();
			// A 400x200 picture gets scale 0.24 and becomes 96x48; a 64x64 picture keeps scale 1
			// and is used as is.
			double scale = Math.Min(1, 96d / Math.Max(width, height));
			BitmapSource small = scale == 1 ? (BitmapSource)frame : new TransformedBitmap(frame, new ScaleTransform(scale, scale));
			// Pbgra32 has the same byte layout as Format32bppPArgb, so the pixels copy straight
			// into the locked bitmap.
			var normal = new FormatConvertedBitmap(small, PixelFormats.Pbgra32, null, 0);
			var result = new Bitmap(normal.PixelWidth, normal.PixelHeight, PixelFormat.Format32bppPArgb);
			try {
				var data = result.LockBits(new Rectangle(Point.Empty, result.Size), ImageLockMode.WriteOnly, result.PixelFormat);
				try {
					// CopyPixels safely writes every row at the aligned destination stride.
					normal.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * result.Height, data.Stride);
				} finally {
					result.UnlockBits(data);
				}
				return result;
			} catch {
				result.Dispose();
				throw;
			}
		}
	}
	async void Load(string url, Entry entry) {
		Bitmap image = null;
		try {
			// One eight-second budget covers both download and decode, and Dispose cancels every
			// load through lifetime.
			using(var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
				linked.CancelAfter(TimeSpan.FromSeconds(8));
				var bytes = await Bytes(url, linked.Token);
				image = await Task.Run(() => Thumbnail(bytes), linked.Token);
			}
		} catch(Exception) {
			// Any failure, including timeout or cancellation, sets a one-minute back-off and
			// leaves Image null.
			entry.Retry = DateTime.UtcNow.AddMinutes(1);
		} finally {
			entry.Loading = false;
			--active;
		}
		// After Dispose no cache owns the bitmap, so it is freed here.
		if(closed || grid.IsDisposed) {
			if(image != null) image.Dispose();
			return;
		}
		entry.Image = image;
		// A failure turns an icon box into text and can change row height; a success fills the
		// same box, so a repaint is enough.
		if(image == null) grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders);
		grid.InvalidateColumn(column);
	}
	/// <summary>
	/// Loads still running after this see closed and dispose their own bitmaps.
	/// </summary>
	public void Dispose() {
		if(closed) return;
		closed = true;
		lifetime.Cancel();
		http.Dispose();
		lifetime.Dispose();
		foreach(var entry in cache.Values) if(entry.Image != null) entry.Image.Dispose();
		cache.Clear();
	}
}
internal sealed class InlineEmoteCell : DataGridViewTextBoxCell {
	const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
		| TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
	/// <summary>
	/// Clone copies this reference, so cells cloned from a template share one cache.
	/// </summary>
	internal InlineEmoteImages Images;
	public override object Clone() {
		var cell = (InlineEmoteCell)base.Clone();
		cell.Images = Images;
		return cell;
	}
	// Lays out images in the same row flow as adjacent text. Images that
	// failed to load fall back to their text.
	int Layout(Graphics g, Font font, Rectangle rect, List<InlineEmotePart> parts, Color color, bool paint) {
		int left = rect.Left, x = left, y = rect.Top;
		int line = font.Height + 3, icon = (int)Math.Ceiling((font.Height + 2) * 1.25), height = line;
		foreach(var part in parts) if(part.type == "image" && !Images.Failed(part.url)) {
			// A picture wraps only when it is not already at the start of a row.
			if(x > left && x + icon > rect.Right) { x = left; y += height; height = line; }
			height = Math.Max(height, icon + 1);
			if(paint) {
				var image = Images.Get(part.url);
				if(image != null) {
					double scale = (double)icon / Math.Max(image.Width, image.Height);
					int width = Math.Max(1, (int)(image.Width * scale)), high = Math.Max(1, (int)(image.Height * scale));
					g.DrawImage(image, new Rectangle(x + (icon - width) / 2, y + (icon - high) / 2, width, high));
				} else TextRenderer.DrawText(g, "…", font, new Point(x, y), color, Flags);
			}
			x += icon;
		} else {
			// Newlines are normalised so that each one starts a new row.
			string text = (part.text ?? part.alt ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
			string[] lines = text.Split('\n');
			for(int l = 0; l < lines.Length; ++l) {
				if(l > 0) { x = left; y += height; height = line; }
				string value = lines[l];
				// Grapheme starts keep combining sequences from being split across rows.
				int[] starts = StringInfo.ParseCombiningCharacters(value);
				int index = 0;
				while(index < starts.Length) {
					// Binary search for the longest run of graphemes, starting at index, that fits
					// in the width left on this row.
					int low = index + 1, high = starts.Length, candidate = index, candidateWidth = 0;
					while(low <= high) {
						int guess = low + (high - low) / 2;
						int end = guess == starts.Length ? value.Length : starts[guess];
						int width = TextRenderer.MeasureText(g, value.Substring(starts[index], end - starts[index]),
							font, Size.Empty, Flags).Width;
						// Always advance at least one grapheme at the start of a row.
						if(width <= rect.Right - x || (x == left && guess == index + 1)) {
							candidate = guess;
							candidateWidth = width;
							low = guess + 1;
						} else high = guess - 1;
					}
					if(candidate > index) {
						int end = candidate == starts.Length ? value.Length : starts[candidate];
						if(paint) TextRenderer.DrawText(g, value.Substring(starts[index], end - starts[index]), font,
							new Point(x, y), color, Flags);
						x += candidateWidth;
						index = candidate;
					}
					// If nothing fitted after earlier content, this moves to a fresh row, where
					// the rule above forces progress.
					if(index < starts.Length) { x = left; y += height; height = line; }
				}
			}
		}
		return y - rect.Top + height;
	}
	protected override Size GetPreferredSize(Graphics g, DataGridViewCellStyle style, int index, Size constraint) {
		var size = base.GetPreferredSize(g, style, index, constraint);
		var parts = Tag as List<InlineEmotePart>;
		if(parts == null || OwningColumn == null || Images == null) return size;
		// Same width as the content rectangle in Paint, so measured and painted wrapping match.
		int width = Math.Max(1, (constraint.Width > 0 ? constraint.Width : OwningColumn.Width)
			- style.Padding.Horizontal - 4);
		size.Height = Layout(g, style.Font, new Rectangle(0, 0, width, 0), parts, Color.Empty, false)
			+ style.Padding.Vertical + 3;
		return size;
	}
	protected override void Paint(Graphics g, Rectangle clip, Rectangle bounds, int rowIndex,
	DataGridViewElementStates state, object value, object formatted, string error,
	DataGridViewCellStyle style, DataGridViewAdvancedBorderStyle border, DataGridViewPaintParts mask) {
		var parts = Tag as List<InlineEmotePart>;
		if(parts == null || Images == null) { base.Paint(g, clip, bounds, rowIndex, state, value, formatted, error, style, border, mask); return; }
		// Draws background, borders and selection without text, which Layout then paints itself.
		base.Paint(g, clip, bounds, rowIndex, state, value, formatted, error, style, border, mask & ~DataGridViewPaintParts.ContentForeground);
		if((mask & DataGridViewPaintParts.ContentForeground) == 0) return;
		var padding = style.Padding;
		var rect = new Rectangle(bounds.X + padding.Left + 1, bounds.Y + padding.Top + 1,
			Math.Max(1, bounds.Width - padding.Horizontal - 4), Math.Max(1, bounds.Height - padding.Vertical - 2));
		var color = (state & DataGridViewElementStates.Selected) != 0 ? style.SelectionForeColor : style.ForeColor;
		var saved = g.Save();
		try {
			// Clipping to the content rectangle keeps text that overflows from spilling into
			// neighbouring cells.
			g.SetClip(Rectangle.Intersect(clip, rect), System.Drawing.Drawing2D.CombineMode.Intersect);
			Layout(g, style.Font, rect, parts, color, true);
		} finally { g.Restore(saved); }
	}
}
}
