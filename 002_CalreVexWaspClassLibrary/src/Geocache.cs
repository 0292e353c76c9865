using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalreVex.WaspClassLibrary
{
	// ANT Geocache device.
	public class Geocache : AntDevice, System.ComponentModel.INotifyPropertyChanged
	{
		// Name of this device category.
		private const string CategoryGeocache = "Geocache";

		// Offset of the Unix epoch from the date of 31 Dec 1989 00:00 UTC. Subtract 631065600 seconds from a Unix epoch value to get a geocache time.
		private static readonly DateTime initialTime = new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);

		// Keeps track of how many hint pages have been received to verify valid hint data.
		private byte pagesReceived;
		/// <summary>
		/// Set once a hint page ends in a zero byte, after which further hint bytes are ignored
		/// until the hint is reset.
		/// </summary>
		private bool hintComplete;
		/// <summary>
		/// Cleared by the page request methods so the next hint page received restarts the hint
		/// text from empty.
		/// </summary>
		private bool firstHintPageReceived;

		private string _id;
		private uint _pin;
		private byte _pagesProgrammed;
		private double _nextStageLatitudeCoordinate;
		private double _nextStageLongitudeCoordinate;
		private string _hint;
		private ushort _numberOfVisits;
		private DateTime _timeOfLastVisit;

		/// <summary>
		/// Page number that holds the logged visits entry; 0xFF means none has been seen, and
		/// LogVisit throws in that case.
		/// </summary>
		private byte loggedVisitsDataPage = 0xFF;
		private StringBuilder hintString = new StringBuilder();
		/// <summary>
		/// 0xFF cannot be a page number here, so the first page after a reset is always parsed.
		/// </summary>
		private byte lastPageParsed = 0xFF;

		// Raised when an authentication token page is received.
		public event EventHandler<AuthenticationTokenEventArgs> AuthenticationTokenEvent;

		[System.ComponentModel.Category(CategoryGeocache)]
		public string ID
		{
			get
			{
				return _id;
			}
			set
			{
				if (value != _id)
				{
					// Stored upper-cased because the six-bit ID packing only covers character
					// codes 32 to 95; a null value throws here.
					_id = value.ToUpperInvariant();
					OnPropertyChanged("ID");
				}
			}
		}

		[System.ComponentModel.Category(CategoryGeocache)]
		public uint PIN
		{
			get
			{
				return _pin;
			}
			set
			{
				if (value != _pin)
				{
					_pin = value;
					OnPropertyChanged("PIN");
				}
			}
		}

		[System.ComponentModel.Category(CategoryGeocache)]
		public byte PagesProgrammed
		{
			get
			{
				return _pagesProgrammed;
			}
			private set
			{
				if (_pagesProgrammed != value)
				{
					_pagesProgrammed = value;
					OnPropertyChanged("PagesProgrammed");
				}
			}
		}

		[System.ComponentModel.Category(CategoryGeocache)]
		public double NextStageLatitudeCoordinate
		{
			get
			{
				return _nextStageLatitudeCoordinate;
			}
			set
			{
				if (value != _nextStageLatitudeCoordinate)
				{
					_nextStageLatitudeCoordinate = value;
					OnPropertyChanged("NextStageLatitudeCoordinate");
				}
			}
		}

		[System.ComponentModel.Category(CategoryGeocache)]
		public double NextStageLongitudeCoordinate
		{
			get
			{
				return _nextStageLongitudeCoordinate;
			}
			set
			{
				if (value != _nextStageLongitudeCoordinate)
				{
					_nextStageLongitudeCoordinate = value;
					OnPropertyChanged("NextStageLongitudeCoordinate");
				}
			}
		}

		[System.ComponentModel.Category(CategoryGeocache)]
		public string Hint
		{
			get
			{
				return _hint;
			}
			set
			{
				if (value != _hint)
				{
					_hint = value;
					OnPropertyChanged("Hint");
				}
			}
		}

		[System.ComponentModel.Category(CategoryGeocache)]
		public ushort NumberOfVisits
		{
			get
			{
				return _numberOfVisits;
			}
			set
			{
				if (value != _numberOfVisits)
				{
					_numberOfVisits = value;
					OnPropertyChanged("NumberOfVisits");
				}
			}
		}

		[System.ComponentModel.Category(CategoryGeocache)]
		public DateTime TimeOfLastVisit
		{
			get
			{
				return _timeOfLastVisit;
			}
			set
			{
				if (value != _timeOfLastVisit)
				{
					_timeOfLastVisit = value;
					OnPropertyChanged("TimeOfLastVisit");
				}
			}
		}

		// Constructor.
		internal Geocache(System.Threading.SynchronizationContext ctx, AntData antData)
			: base(ctx, antData)
		{
			// Also leaves both coordinates as NaN, which Program treats as "no coordinate page".
			TimeoutInterval = 5;
			NextStageLatitudeCoordinate = double.NaN;
			NextStageLongitudeCoordinate = double.NaN;
		}

		// Parse incoming broadcast data.
		public override void Parse(AntData antData)
		{
			base.Parse(antData);

			// Consecutive broadcasts of the same page are skipped, so a page repeated back to back
			// is parsed only once.
			if (lastPageParsed != antData.Payload[0])
			{
				lastPageParsed = antData.Payload[0];
			}
			else
			{
				return;
			}

			switch ((DataPages)antData.Payload[0])
			{
				case DataPages.IdPage:
					ID = ParseID(antData);
					break;
				case DataPages.PinPage:
					// Bytes 2 to 5 hold the PIN little endian and byte 6 the page count the cache
					// reports as programmed.
					PIN = BitConverter.ToUInt32(antData.Payload, 2);
					PagesProgrammed = antData.Payload[6];
					break;
				case DataPages.AuthenticationPage:
					{
						// Handler is copied first so an unsubscribe between the null check and the
						// call cannot raise on null.
						EventHandler<AuthenticationTokenEventArgs> handler = AuthenticationTokenEvent;
						if (handler != null)
						{
							if (syncCtx != null)
							{
								// When a synchronization context exists the event runs on it, so
								// subscribers see it later than Parse returns.
								syncCtx.Post(_ => handler(this, new AuthenticationTokenEventArgs(antData)), null);
							}
							else
							{
								handler(this, new AuthenticationTokenEventArgs(antData));
							}
						}
					}
					break;
				default:
					// Pages 2 to 31 carry a data identifier in byte 1 that decides how bytes 2 to
					// 7 are read.
					if (antData.Payload[0] >= (byte)DataPages.FirstProgrammablePage && antData.Payload[0] <= (byte)DataPages.LastProgrammablePage)
					{
						pagesReceived = antData.Payload[0];
						switch ((DataID)antData.Payload[1])
						{
							case DataID.Hint:
								pagesReceived++;
								if (!firstHintPageReceived)
								{
									firstHintPageReceived = true;
									hintComplete = false;
									hintString.Clear();
								}
								// Parse the hint string 6 bytes at a time until a null character is encountered.
								if (!hintComplete)
								{
									// Each hint page carries at most six characters in bytes 2 to
									// 7.
									for (int i = 2; i < 8; i++)
									{
										if (antData.Payload[i] != 0)
										{
											hintString.Append((char)antData.Payload[i]);
										}
										else
										{
											hintComplete = true;
											break;
										}
									}
								}
								Hint = hintString.ToString();
								break;
							case DataID.LoggedVisits:
								loggedVisitsDataPage = antData.Payload[0];
								NumberOfVisits = BitConverter.ToUInt16(antData.Payload, 6);
								// Seconds are counted from 31 Dec 1989 UTC; a value of 86400 gives
								// 1 Jan 1990 00:00 UTC.
								TimeOfLastVisit = initialTime.AddSeconds(Convert.ToDouble(BitConverter.ToUInt32(antData.Payload, 2)));
								pagesReceived++;
								break;
							case DataID.Latitude:
								// Coordinate units are 180 / 2^31 degrees, signed, so a raw value of
								// 2^30 gives 90 degrees and -2^30 gives -90.
								NextStageLatitudeCoordinate = BitConverter.ToInt32(antData.Payload, 2) * (180.0 / System.Math.Pow(2.0, 31.0));
								pagesReceived++;
								break;
							case DataID.Longitude:
								NextStageLongitudeCoordinate = BitConverter.ToInt32(antData.Payload, 2) * (180.0 / System.Math.Pow(2.0, 31.0));
								pagesReceived++;
								break;
							default:
								break;
						}
						// Programmable pages never reach the common page parser.
						break;
					}
					// Page numbers outside the geocache ranges fall through to the shared common
					// pages.
					base.ParseCommonDataPages(antData);
					break;
			}
		}

		// Handle communication timeout.
		protected override void TimeoutHandler()
		{
			base.TimeoutHandler();
		}

		// Parse an Id string from Id page.
		private static string ParseID(AntData antData)
		{
			StringBuilder sb = new StringBuilder();
			// Nine six-bit characters are packed across bytes 1 to 7, each offset by 32 so code 0
			// is a space.
			sb.Append(Convert.ToChar((antData.Payload[1] >> 2) + 32));
			sb.Append(Convert.ToChar((((antData.Payload[1] & 3) << 4) + ((antData.Payload[2] & 240) >> 4)) + 32));
			sb.Append(Convert.ToChar((((antData.Payload[2] & 15) << 2) + ((antData.Payload[3] & 192) >> 6)) + 32));
			sb.Append(Convert.ToChar((antData.Payload[3] & 63) + 32));
			sb.Append(Convert.ToChar((antData.Payload[4] >> 2) + 32));
			sb.Append(Convert.ToChar((((antData.Payload[4] & 3) << 4) + ((antData.Payload[5] & 240) >> 4)) + 32));
			sb.Append(Convert.ToChar((((antData.Payload[5] & 15) << 2) + ((antData.Payload[6] & 192) >> 6)) + 32));
			sb.Append(Convert.ToChar((antData.Payload[6] & 63) + 32));
			sb.Append(Convert.ToChar((antData.Payload[7] >> 2) + 32));
			return sb.ToString();
		}

		// Identifier for data to be parsed.
		public enum DataID
		{
			Latitude = 0,
			Longitude = 1,
			Hint = 2,
			LoggedVisits = 4
		}

		// Data Pages.
		private enum DataPages
		{
			IdPage,
			PinPage,
			FirstProgrammablePage,
			LastProgrammablePage = 31,
			AuthenticationPage = 32
		}

		// Request an authentication token using the provided nonce and serial number.
		// Geoc has finished notifying the host about found, lat/lon, and hint pages so the host can request the authentication token.
		public void RequestAuthenticationToken(UInt16 nonce, UInt32 serialNumber)
		{
			byte[] page = new byte[8];
			// 0x20 is the authentication page number; bytes 2 to 3 take the nonce and bytes 4 to 7
			// the serial number.
			page[0] = 0x20;
			page[1] = 0xFF;
			BitConverter.GetBytes(serialNumber).CopyTo(page, 4);
			BitConverter.GetBytes(nonce).CopyTo(page, 2);
			QueueMessage(page);
		}

		// Request pin page.
		public void RequestPinPage()
		{
			// Reset received page to an impossible value before forcing device pages to broadcast.
			lastPageParsed = 0xFF;
			firstHintPageReceived = false;
			// Requests the PIN page so PagesProgrammed is refreshed before RequestProgrammedPages
			// uses it.
			QueueMessage(RequestDataPage(4, (byte)DataPages.PinPage));
		}

		// Request pages to update progress.
		public void RequestProgrammedPages()
		{
			// Does nothing until the PIN page reports a count above page 2 and up to the
			// authentication page (all of pages 2 to 31 programmed).
			if (PagesProgrammed > (byte)DataPages.FirstProgrammablePage && PagesProgrammed <= (byte)DataPages.AuthenticationPage)
			{
				// Reset received page to an impossible value before forcing device pages to broadcast.
				lastPageParsed = 0xFF;
				firstHintPageReceived = false;
				// Request pages 2 to n where n is the (total number of pages programmed) - 1.
				for (byte i = (byte)DataPages.FirstProgrammablePage; i < PagesProgrammed; i++)
				{
					QueueMessage(RequestDataPage(4, i));
				}
			}
		}

		// Log a visit.
		public void LogVisit()
		{
			if (loggedVisitsDataPage != 0xFF)
			{
				byte[] page = new byte[8];
				page[0] = loggedVisitsDataPage;
				page[1] = (byte)DataID.LoggedVisits;
				NumberOfVisits++;
				TimeOfLastVisit = DateTime.Now;
				// Seconds since 31 Dec 1989 UTC, matching how Parse reads the visit time back.
				BitConverter.GetBytes(Convert.ToUInt32((DateTime.UtcNow - initialTime).TotalSeconds)).CopyTo(page, 2);
				BitConverter.GetBytes(NumberOfVisits).CopyTo(page, 6);
				QueueMessage(page);
			}
			else
			{
				throw new System.InvalidOperationException("The logged visits data page does not exist.");
			}
		}

		// Program geocache.
		public void Program(bool logVisits)
		{
			// Get a radio.
			radio = GetStrongestWasp().GetAntRadio(0);
			// Setup the geocache as a USER broadcast device.
			radio.AssignChannelToAnt();

			// Setup the geocache.
			int numberOfPagesNeeded = (int)DataPages.FirstProgrammablePage;
			// Programmable pages start at 2, after the ID and PIN pages, and are filled in visits,
			// latitude, longitude, hint order.
			byte geocachePageToProgram = (byte)DataPages.FirstProgrammablePage;
			// Compute number of pages needed.
			// Separate 32 bit integer pin into 4 bytes.
			byte[] pin = BitConverter.GetBytes(PIN);
			// Convert next stage coordinates to scaled iterations of 180 degrees over the possible 32 bit iterations. This allows an incremental value.
			byte[] nextStageLatitudeCoordinateInBytes = null;
			byte[] nextStageLongitudeCoordinateInBytes = null;
			int index = 0;			
			// Add one page for the logged visits data page.
			if (logVisits)
			{
				numberOfPagesNeeded++;
			}
			if (!double.IsNaN(NextStageLatitudeCoordinate))
			{
				// A degree value is divided by 180 / 2^31 to give the signed raw count (180 east
				// wraps to 180 west, the same meridian).
				nextStageLatitudeCoordinateInBytes = BitConverter.GetBytes((int)Convert.ToInt64(NextStageLatitudeCoordinate / (180.0 / System.Math.Pow(2.0, 31.0))));
				numberOfPagesNeeded++;
			}
			if (!double.IsNaN(NextStageLongitudeCoordinate))
			{
				nextStageLongitudeCoordinateInBytes = BitConverter.GetBytes((int)Convert.ToInt64(NextStageLongitudeCoordinate / (180.0 / System.Math.Pow(2.0, 31.0))));
				numberOfPagesNeeded++;
			}
			// Add the total number of bytes (normal ASCII) in the hint wholly divisible by 6 (because each page contains 6 bytes of a string payload).
			numberOfPagesNeeded += (Hint.Length / 6);
			// Each page contains 6 bytes, so add an additional page if the hint String Length is not wholly divisible by six to accomodate any leftover bytes.
			if ((Hint.Length % 6) != 0)
			{
				numberOfPagesNeeded++;
			}
			// Force to 32 if over so the byte value stays below 0xFF, indicating a broadcast transmit.
			if (numberOfPagesNeeded > (byte)DataPages.LastProgrammablePage + 1)
			{
				// Capped at 32 so the count in the PIN page stays within the page range 2 to 31
				// plus one.
				numberOfPagesNeeded = (byte)DataPages.LastProgrammablePage + 1;
			}
			// Setup ID page.
			byte[] idPage = GetIDPage(ID);
			QueueMessage(idPage);
			// Setup Pin page.
			QueueMessage(new byte[] { (byte)DataPages.PinPage, 0xFF, pin[0], pin[1], pin[2], pin[3], (byte)numberOfPagesNeeded, 0xFF });
			// Setup logged visits page.
			if (logVisits)
			{
				// Visit time starts as 0xFFFFFFFF and the count at zero until the first LogVisit
				// writes the page.
				byte[] visitsPage = new byte[] { geocachePageToProgram, (byte)DataID.LoggedVisits, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00 };
				QueueMessage(visitsPage);
				geocachePageToProgram++;
			}
			// Setup latitude page.
			if (!double.IsNaN(NextStageLatitudeCoordinate))
			{
				QueueMessage(new byte[] { geocachePageToProgram, (byte)DataID.Latitude, nextStageLatitudeCoordinateInBytes[0], nextStageLatitudeCoordinateInBytes[1], nextStageLatitudeCoordinateInBytes[2], nextStageLatitudeCoordinateInBytes[3], 0xFF, 0xFF });
				geocachePageToProgram++;
			}
			// Setup longitude page.
			if (!double.IsNaN(NextStageLongitudeCoordinate))
			{
				QueueMessage(new byte[] { geocachePageToProgram, (byte)DataID.Longitude, nextStageLongitudeCoordinateInBytes[0], nextStageLongitudeCoordinateInBytes[1], nextStageLongitudeCoordinateInBytes[2], nextStageLongitudeCoordinateInBytes[3], 0xFF, 0xFF });
				geocachePageToProgram++;
			}
			// Setup hint page(s). Parsing left to right with left moved to right because the protocol is little endian.
			// A hint longer than the pages left is cut at the last programmable page.
			while ((index < Hint.Length) && (geocachePageToProgram <= (byte)DataPages.LastProgrammablePage))
			{
				byte[] hintPage = new byte[] { geocachePageToProgram, (byte)DataID.Hint, 0, 0, 0, 0, 0, 0 };
				// Copies up to six characters per page; unused bytes stay zero, which Parse reads
				// as the end of the hint.
				index += Encoding.Default.GetBytes(Hint, index, (((index + 6) < Hint.Length) ? 6 : (Hint.Length - index)), hintPage, 2);
				QueueMessage(hintPage);
				geocachePageToProgram++;
			}
			// Fill remaining pages with all 0xFF.
			while (geocachePageToProgram <= (byte)DataPages.LastProgrammablePage)
			{
				byte[] emptyPage = new byte[] { geocachePageToProgram, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
				QueueMessage(emptyPage);
				geocachePageToProgram++;
			}
		}

		// Turns a 9 character string into a geocache ID page.
		private static byte[] GetIDPage(string id)
		{
			byte[] s = Encoding.Default.GetBytes(id);
			byte[] IDPage = new byte[8];
			IDPage[0] = 0;
			// Each character is shifted down by 32 so it fits in six bits; characters below code
			// 32 wrap around.
			for (int ii = 0; ii < s.Length; ++ii)
			{
				s[ii] -= 32;
			}
			for (int ii = 0; ii < s.Length; ++ii)
			{
				switch (ii)
				{
					case 0:
						IDPage[1] |= (byte)(s[ii] << 2);
						continue;
					case 1:
						IDPage[1] |= (byte)(s[ii] >> 4);
						IDPage[2] |= (byte)(s[ii] << 4);
						continue;
					case 2:
						IDPage[2] |= (byte)(s[ii] >> 2);
						IDPage[3] |= (byte)(s[ii] << 6);
						continue;
					case 3:
						IDPage[3] |= s[ii];
						continue;
					case 4:
						IDPage[4] |= (byte)(s[ii] << 2);
						continue;
					case 5:
						IDPage[4] |= (byte)(s[ii] >> 4);
						IDPage[5] |= (byte)(s[ii] << 4);
						continue;
					case 6:
						IDPage[5] |= (byte)(s[ii] >> 2);
						IDPage[6] |= (byte)(s[ii] << 6);
						continue;
					case 7:
						IDPage[6] |= s[ii];
						continue;
					case 8:
						// Only the ninth character falls through to the byte 7 write; characters
						// beyond the ninth are ignored.
						break;
					default:
						continue;
				}
				IDPage[7] |= (byte)(s[ii] << 2);
			}
			return IDPage;
		}
	}
}
