using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Aspose.Slides;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.PowerPoint
{
	/// <summary>
	///     The utilities with caching, or that require caching knowledge
	/// </summary>
	class Utils
	{
		/// <summary>
		///     Implementation of a cache system
		///     The reason why it's here, is that cache is based upon SESSION anyway. Therefore, there's no need to have us ask
		///     for our ID when there is no need
		/// </summary>
		#region Cache
		#region Classes
		/// <summary>
		///     A cache container that stores every access time, so that unused caches cab be thrown out
		/// </summary>
		/// <typeparam name="T">The type of object to store</typeparam>
		private class CacheContainer<T> : ICacheContainer
		{
			/// <summary>
			///     How many minutes before a cache is determined unused and discarded
			/// </summary>
			private const int MAX_UNACCESSED_MINUTES = 15;

			/// <summary>
			///     How many seconds the cache thread should sleep before looping again
			/// </summary>
			private const int SLEEP_INTERVAL_SECONDS = 60;

			/// <summary>
			///     The cache data itself
			/// </summary>
			private T Data;

			/// <summary>
			///     The last time this container was accessed
			/// </summary>
			private DateTime LastAccessTime;

			/// <summary>
			///     Instantiates the cache thread if needed
			/// </summary>
			static CacheContainer()
			{
				// The check is repeated inside the lock so that two generic instantiations racing
				// here start only one cleanup thread for all of them
				if (cleanupThreadRunning)
					return;

				lock (cleanupThreadLock)
				{
					if (cleanupThreadRunning)
						return;

					cleanupThreadRunning = true;
					// The thread scans the three shared dictionaries, not just this type's
					// containers, so one thread serves every CacheContainer<T>
					new Thread(() =>
					{
						// UserCache and TemporarySlideshowCache hold no containers, so they are
						// never swept here
						IDictionary[] cacheCollectionsToCleanup =
						{
						    SlideshowCache,
						    HandlerCache,
						    ImageCache
						};

						var lostKeys = new List<object>();
						// A running thread never reports Stopped, so this loop runs until the
						// process ends; being a background thread, it does not keep the process
						// alive
						while (Thread.CurrentThread.ThreadState != ThreadState.Stopped)
						{
							// Sleep a bit to avoid burning CPU
							Thread.Sleep(SLEEP_INTERVAL_SECONDS * 1000);

							// Wrap in a loop so that we can apply the cleanup on all cache collections
							foreach (IDictionary dict in cacheCollectionsToCleanup)
								lock (dict)
								{
									// The key list is reused across dictionaries and passes, so it
									// must be cleared before each scan
									lostKeys.Clear();

									// Add keys that have expired
									lostKeys.AddRange(dict.Keys.Cast<object>().Where(key => dict[key] is ICacheContainer && DateTime.Now.Subtract(((ICacheContainer)dict[key]).GetLastAccessed()).Minutes >= MAX_UNACCESSED_MINUTES));

									// Flush out every old key
									foreach (object key in lostKeys)
										dict.Remove(key);
								}
						}
					})
					{
						// Each dictionary is locked while it is swept, so callers that lock the
						// same dictionary wait for the sweep to finish
						Name = "PowerPoint cache collection thread",
						IsBackground = true,
						Priority = ThreadPriority.Lowest
					}.Start();
				}
			}

			/// <summary>
			///     Instantiates a cache container
			/// </summary>
			/// <param name="data">The object to cache</param>
			public CacheContainer(T data)
			{
				// Going through the setter stamps the creation time, so a new entry starts its
				// idle period from now
				Target = data;
			}

			/// <summary>
			///     Retrieve the last access time for a container
			/// </summary>
			/// <returns>The <see cref="DateTime" /> of the last accesss</returns>
			public DateTime GetLastAccessed()
			{
				return LastAccessTime;
			}

			#region Properties
			/// <summary>
			///     The target data of the container
			/// </summary>
			public T Target
			{
				get
				{
					// Every read counts as an access, so an entry read within the idle limit is
					// kept
					LastAccessTime = DateTime.Now;
					return Data;
				}

				private set
				{
					LastAccessTime = DateTime.Now;
					Data = value;
				}
			}
			#endregion
		}

		/// <summary>
		///     Cache container interface so that we can support generic CacheContainers in the same dictionary
		/// </summary>
		private interface ICacheContainer
		{
			/// <summary>
			///     Get the last time this cache container was accessed
			/// </summary>
			DateTime GetLastAccessed();
		}
		#endregion

		/// <summary>
		///     Whether the cleanup thread is running or not
		/// </summary>
		private static bool cleanupThreadRunning;

		/// <summary>
		///     A mutex for the cleanup thread
		/// </summary>
		private static readonly object cleanupThreadLock = new object();

		/// <summary>
		///     Dictionary of cached slideshows
		///     Maps an ID to a cache container with a <see cref="Presentation" />
		/// </summary>
		private static readonly Dictionary<string, CacheContainer<Presentation>> SlideshowCache = new Dictionary<string, CacheContainer<Presentation>>();

		/// <summary>
		///     Dictionary of handler caches for an active presentation instance
		/// </summary>
		private static readonly Dictionary<Presentation, CacheContainer<SlideHandler[]>> HandlerCache = new Dictionary<Presentation, CacheContainer<SlideHandler[]>>();

		/// <summary>
		///     Dictionary of image caches for active presentation instances
		///     Maps a session to a cache container with a dictionary of indices mapped to their representative preview pictures
		/// </summary>
		private static readonly Dictionary<string, CacheContainer<Dictionary<int, byte[]>>> ImageCache = new Dictionary<string, CacheContainer<Dictionary<int, byte[]>>>();

		/// <summary>
		///     Dictionary of session id to current user ID mappings
		///     Since users cannot change their user ids in-runtime, it's safe to cache this forever
		/// </summary>
		private static readonly Dictionary<string, string> UserCache = new Dictionary<string, string>();

		/// <summary>
		///     Slideshow state caches. These are cleared once download has occured, so no need for a size limit.
		/// </summary>
		private static readonly Dictionary<string, Presentation> TemporarySlideshowCache = new Dictionary<string, Presentation>();

		/// <summary>
		///     Caches a slideshow given service, session identifier, slideshow identifier and a slideshow instance
		/// </summary>
		/// <param name="svc">The service to use</param>
		/// <param name="sessionId">The session to save it under</param>
		/// <param name="slideshowId">The slideshow identifier</param>
		/// <param name="slideshow">
		///     The instance to cache. If null, removes the cache instead
		///     WARNING: Destroying a <see cref="Presentation" /> instance may cause unwanted side effects
		/// </param>
		public static void CacheSlideshow(IService svc, string sessionId, string slideshowId, Presentation slideshow)
		{
			// An empty ID means the unsaved slideshow of the session's user, kept in a separate
			// cache with no idle expiry
			if (slideshowId == "")
			{
				// Call us TEMP_ so that we can easily flush it out if the user decides to save
				// as permanent state
				slideshowId = "TEMP_" + GetCurrentUser(svc, sessionId);
				// GetCurrentUser may call the service, so it runs before the lock is taken
				DebugLog("Caching slideshow " + GetPresentationInformation(slideshow) + " for ID " + slideshowId);

				lock (TemporarySlideshowCache)
				{
					// Null removes the entry instead of storing it
					if (slideshow == null)
					{
						// Let the PowerPoint fodder eat the presentation
						if (TemporarySlideshowCache.ContainsKey(slideshowId))
							TemporarySlideshowCache.Remove(slideshowId);
					}
					else
						TemporarySlideshowCache[slideshowId] = slideshow;
				}

				return;
			}

			// Saved slideshows are keyed by ID alone, so sessions using the same ID share one
			// instance
			lock (SlideshowCache)
			{
				DebugLog("Caching slideshow " + GetPresentationInformation(slideshow) + " as ID " + slideshowId);

				if (slideshow == null)
				{
					// Remove the slideshow
					if (SlideshowCache.ContainsKey(slideshowId))
						SlideshowCache.Remove(slideshowId);
				}
				else
					SlideshowCache[slideshowId] = new CacheContainer<Presentation>(slideshow);
			}
		}

		/// <summary>
		///     Retrieves a slideshow given session identifier and slideshow identifier, caching it if needed
		///     If the slideshow identifier is empty, it will create a new slideshow and feed it to a temporary cache
		///     If the slideshow hasn't been seen before, it will return a new slideshow
		/// </summary>
		/// <param name="svc">The service to use when retrieving resources needed to create the slideshow</param>
		/// <param name="sessionId">The ID of the session that this request decurs in</param>
		/// <param name="slideshowId">The ID of the slideshow to load</param>
		/// <param name="createIfNeeded">If true and the presentation doesn't exist, it will be created</param>
		/// <returns>The <see cref="Presentation" /> in question</returns>
		public static Presentation GetSlideshow(IService svc, string sessionId, string slideshowId, bool createIfNeeded)
		{
			// An empty ID selects the per-user temporary slideshow, keyed as in CacheSlideshow
			if (slideshowId == "")
			{
				if (!createIfNeeded)
				{
					DebugLog("Returning null slideshow for session " + sessionId);
					return null;
				}

				#region Temporary slideshow retrieval
                // Call us TEMP_ so that we can easily flush it out if the user decides to save
                // as permanent state
				slideshowId = "TEMP_" + GetCurrentUser(svc, sessionId);
				lock (TemporarySlideshowCache)
				{
					if (TemporarySlideshowCache.ContainsKey(slideshowId))
					{
						DebugLog("Retuning in-memory slideshow " + GetPresentationInformation(TemporarySlideshowCache[slideshowId]) + " for ID " + slideshowId);
						return TemporarySlideshowCache[slideshowId];
					}

					DebugLog("Creating new slideshow for ID " + slideshowId);
					// A new blank presentation is stored first, so later calls get this same
					// instance
					return TemporarySlideshowCache[slideshowId] = new Presentation();
				}
				#endregion
			}

			lock (SlideshowCache)
			{
				if (SlideshowCache.ContainsKey(slideshowId))
				{
					DebugLog("Restored slideshow from cache with ID " + slideshowId);
					// Reading Target refreshes the access time, postponing expiry
					return SlideshowCache[slideshowId].Target;
				}
			}

			DebugLog("No cached slideshow for ID " + slideshowId);
			Presentation slideshow;
			// Loading happens outside the lock, so two callers may both load and the last one
			// cached wins
			using (Stream s = svc.GetBinaryDataAsStream(sessionId, slideshowId, "slideshow"))
			{
				// A null stream means the ID is unknown; an empty stream means it exists with no
				// content yet
				if (s == null)
					throw SelvanoException.Make("No such slideshow id: " + slideshowId);

				// Generate the slideshow
				if (s.Length == 0) // Zero-length stream, if we're not supposed to create a new instance, return null
				{
					if (!createIfNeeded)
					{
						DebugLog("Not creating slideshow for ID " + slideshowId);
						return null;
					}
					DebugLog("Creating empty slideshow for ID " + slideshowId);
					slideshow = new Presentation();
				}
				else
				{
					slideshow = new Presentation(s);
					DebugLog("Generated slideshow " + GetPresentationInformation(slideshow) + " from binary data for ID " + slideshowId);
				}
			}

			// The slideshow is cached before the previews are rendered, because CachePreviewImages
			// may call GetSlideshow again and must find it
			CacheSlideshow(svc, sessionId, slideshowId, slideshow);
			CachePreviewImages(svc, sessionId, slideshowId, slideshow);
			return slideshow;
		}

		/// <summary>
		///     Retrieves a handler cache given a slideshow instance
		/// </summary>
		/// <param name="template">The slideshow instance to retrieve</param>
		/// <returns>The handler instance of the currently active presentation state</returns>
		public static IEnumerable<SlideHandler> GetHandlers(Presentation template)
		{
			// Handlers are keyed by the Presentation instance, so a reloaded copy gets a fresh
			// handler set
			lock (HandlerCache)
				if (HandlerCache.ContainsKey(template))
				{
					DebugLog("Got handler cache ref for template " + GetPresentationInformation(template));
					return HandlerCache[template].Target;
				}

			DebugLog("Handler cache ref not found");

			// Generate a handler list
			SlideHandler[] handlers =
			{
				new Handlers.FlowchartHandler(),
				new Handlers.ScorecardHandler(),
				new Handlers.StrategymapHandler(),
				new Handlers.ScorecardGraphHandler(),
				new Handlers.AnalysisHandler()
			};

			try
			{
				// Retrieve every slide and match them with their handlers
				foreach (Slide s in template.Slides)
				{
					DebugLog("Exploring template slide " + s);
					if (s.Notes == null || s.Notes.Text == null) // Just skip it
					{
						DebugLog("No note text, skipping");
						continue;
					}

					// Tag matching ignores case and surrounding whitespace
					string inputString = s.Notes.Text.Trim().ToLowerInvariant();
					DebugLog("Found note text " + inputString);
					if (!inputString.StartsWith("<selvano:") || !inputString.EndsWith(">"))
						DebugLog("No match");
					else
					{
						// Drops "<selvano:" and the closing character of the note
						// text
						string tag = inputString.Substring(9, inputString.Length - 10)
						    ;
						// Match the handler based on the tag to several, if needed
						foreach (SlideHandler handler in handlers.Where(handler => handler.Tag == tag))
						{
							DebugLog("Tag match: " + tag);
							handler.Slides.Add(s);
						}
					}
				}
			}
			catch (Exception x)
			{
				DebugLog("Exception while creating tag handlers " + x.Message);
				throw SelvanoException.Make(ExceptionSeverity.Error, ExceptionModule.System, "Error while trying to get PowerPoint image preview", x.Message, x);
			}

			DebugLog("Caching handlers");
			// Handlers are cached only after every slide was matched; a failure leaves nothing
			// cached
			lock (HandlerCache)
				HandlerCache[template] = new CacheContainer<SlideHandler[]>(handlers);
			return handlers;
		}

		/// <summary>
		///     Retrieves an image cache or creates it if it doesn't exist
		/// </summary>
		/// <param name="svc">The service to use</param>
		/// <param name="sessionId">The session to get image cache for</param>
		/// <param name="slideshowId">The ID of the slideshow to get image cache for</param>
		/// <returns>The dictionary of slide indices to preview images for the slideshow at hand</returns>
		private static Dictionary<int, byte[]> GetSlideshowImageCache(IService svc, string sessionId, string slideshowId)
		{
			// The key joins slideshow ID and user ID; an empty ID becomes "TEMP_" plus the user,
			// the same form as the temporary slideshow key
			string key = (slideshowId == "" ? "TEMP_" : slideshowId) + GetCurrentUser(svc, sessionId);
			lock (ImageCache)
				if (!ImageCache.ContainsKey(key))
					return (ImageCache[key] = new CacheContainer<Dictionary<int, byte[]>>(new Dictionary<int, byte[]>())).Target;
				else
					return ImageCache[key].Target;
		}

		/// <summary>
		///     Retrieves the cached preview image
		/// </summary>
		/// <param name="svc">The service to use</param>
		/// <param name="sessionId">The session of the slideshow</param>
		/// <param name="slideshowId">The ID of the slideshow</param>
		/// <param name="slideIdx">The index of the slide to retrieve for</param>
		/// <returns>A byte-array of the PNG to serve</returns>
		public static byte[] GetCachedPreviewImage(IService svc, string sessionId, string slideshowId, int slideIdx)
		{
			// The per-slideshow dictionary is locked on its own, not through ImageCache
			Dictionary<int, byte[]> cache = GetSlideshowImageCache(svc, sessionId, slideshowId);
			lock (cache)
				return cache.ContainsKey(slideIdx) ? cache[slideIdx] : null;
		}

		/// <summary>
		///     Caches a preview image for a slide and returns its ID and contents
		///     Will throw if there's a problem with the scene
		/// </summary>
		/// <param name="svc">The service to use</param>
		/// <param name="sessionId">The session ID to cache against</param>
		/// <param name="slideshowId">The slideshow identifier</param>
		/// <param name="slideIdx">The index of the slide in the slideshow that we should preview</param>
		/// <param name="imageCache">
		///     The optional image cache to use if we're caching several images, use <see cref="GetSlideshowImageCache" />
		///     Useful when calling several times to avoid re-retrieving the data set
		/// </param>
		/// <param name="slideshow">
		///     The optional slideshow if we're calling several times and need to avoid re-generating the
		///     slideshow
		/// </param>
		/// <returns>The byte-array of the PNG to serve up the user</returns>
		public static byte[] CachePreviewImage(IService svc, string sessionId, string slideshowId, int slideIdx, Dictionary<int, byte[]> imageCache = null, Presentation slideshow = null)
		{
			imageCache = imageCache ?? GetSlideshowImageCache(svc, sessionId, slideshowId);
			// A slideshow is created only for the empty ID; for a saved ID with empty data, null
			// leads to the exception below
			slideshow = slideshow ?? GetSlideshow(svc, sessionId, slideshowId, slideshowId == "");
			if (slideshow == null)
				throw SelvanoException.Make("Tried caching preview slideshow image but preview slideshow wasn't found");

			// Render the slide thumbnail and save it into a memory stream
			var stream = new MemoryStream();
			try
			{
				// The Presentation is locked while rendering so calls sharing the instance do not
				// render at once
				lock (slideshow)
					using (var thumbnail = slideshow.GetSlideByPosition(slideIdx + 1).GetThumbnail(1, 1))
						thumbnail.Save(stream, ImageFormat.Png);
			}
			catch (Exception x)
			{
				throw SelvanoException.Make(ExceptionSeverity.Error, ExceptionModule.System, "Error while trying to get PowerPoint image preview", x.Message, x);
			}

			lock (imageCache)
				return imageCache[slideIdx] = stream.ToArray();
		}

		/// <summary>
		///     Saves all slide previews into memory
		///     Useful for when a new PowerPoint is uploaded, then we can create a sequence of state image IDs to cache in the
		///     interim
		/// </summary>
		/// <param name="svc">The service to use</param>
		/// <param name="sessionId">The session to attach the states to</param>
		/// <param name="slideshowId">The slideshow identifier</param>
		/// <param name="slideshow">The slideshow instance if we have it handy, we'll retrieve it otherwise</param>
		/// <param name="minIndex">
		///     The minimum index to start caching from or 0 if null - this is inclusive and <paramref name="maxIndex" /> is
		///     exclusive
		/// </param>
		/// <param name="maxIndex">
		///     The maximum index to end caching at or [number of slides] if null - this is exclusive and
		///     <paramref name="minIndex" /> is inclusive
		/// </param>
		public static void CachePreviewImages(IService svc, string sessionId, string slideshowId, Presentation slideshow = null, int? minIndex = null, int? maxIndex = null)
		{
			DebugLog("Caching all pictures from slideshow with ID " + slideshowId + ", " + GetPresentationInformation(slideshow));
			Dictionary<int, byte[]> imgCache = GetSlideshowImageCache(svc, sessionId, slideshowId);
			// The slideshow is fetched only when no maxIndex is given; with both given, the
			// single-image path fetches it per slide
			maxIndex = maxIndex ?? (slideshow = slideshow ?? GetSlideshow(svc, sessionId, slideshowId, slideshowId == "")).Slides.Count;
			for (int i = minIndex ?? 0; i < maxIndex; ++i)
				CachePreviewImage(svc, sessionId, slideshowId, i, imgCache, slideshow);
		}
		#endregion

		#region Utilities
		/// <summary>
		///     Retrieves the current user ID for the session
		/// </summary>
		/// <param name="svc">The instance of the SELVANO service to use</param>
		/// <param name="sessionId">The session ID to check for</param>
		/// <returns>The identifier of the current user for the session given</returns>
		public static string GetCurrentUser(IService svc, string sessionId)
		{
			// The lock is released during the service query, so two callers may both query and
			// store the same value
			lock (UserCache)
				if (UserCache.ContainsKey(sessionId))
					return UserCache[sessionId];

			// Retrieve the user from query service
			ResultSet rs = svc.QueryObjects(sessionId, "[UM].currentuser");
			// The first child of the query result is taken as the current user
			if (rs == null || rs.ChildElements == null || rs.ChildElements.Count < 1 || rs.ChildElements[0] == null)
				// Something's gone terribly wrong here
				throw SelvanoException.Make("No current user (impossible)");

			lock (UserCache)
				// Cache it for next time
				return UserCache[sessionId] = ((ResultObject)rs.ChildElements[0]).Id;
		}

		/// <summary>
		///     Saves a slideshow given service, session identifier, slideshow identifier and a slideshow instance
		/// </summary>
		/// <param name="svc">The service to use</param>
		/// <param name="sessionId">The session to save it under</param>
		/// <param name="slideshowId">The slideshow identifier</param>
		/// <param name="slideshow">The instance to cache</param>
		public static void SaveSlideshow(IService svc, string sessionId, string slideshowId, Presentation slideshow)
		{
			MemoryStream s = new MemoryStream();
			DebugLog("Saving slideshow " + GetPresentationInformation(slideshow) + " with ID " + slideshowId);
			// A null slideshow saves an empty byte array, which GetSlideshow later reads as a
			// slideshow with no content
			if (slideshow != null)
			{
				slideshow.Write(s);
				s.Seek(0, SeekOrigin.Begin);
			}
			svc.SetBinaryData(sessionId, slideshowId, "slideshow", new BinaryData(s.ToArray(), "presentation.ppt", "application/vnd.ms.powerpoint"));
		}

		/// <summary>
		///     Writes a debug log entry skipping one additional frame
		/// </summary>
		/// <param name="msg">The message to write</param>
		private static void DebugLog(string msg)
		{
			// One extra frame is skipped so the log names the caller of this wrapper, not this
			// method
			Selvano.Reporting.PowerPoint.DebugLog.Log(msg, 1);
		}

		/// <summary>
		///     Retrieves extra information about a presentation for debugging purposes
		/// </summary>
		/// <param name="pres">The presentation to get information from</param>
		/// <returns>A one-line user-readable string of the presentation</returns>
		private static string GetPresentationInformation(Presentation pres)
		{
			return Selvano.Reporting.PowerPoint.DebugLog.GetPresentationInformation(pres);
		}
		#endregion
	}
}
