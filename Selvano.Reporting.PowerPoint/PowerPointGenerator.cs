/*
 * Manages per-user PowerPoint slideshows that are stored as binary data on objects in a remote
 * object service, using Aspose.Slides to edit them. GetObjectIds finds or creates the user's
 * working slideshow object and template object. The other public methods take those IDs to count,
 * preview, remove, move, append or generate slides. Each editing method loads the presentation
 * through Utils, changes it under a lock on that presentation instance, and then saves the binary
 * data, refreshes the cached presentation and regenerates cached preview images. AddSlides turns
 * its requests into TagRelation entries, recursively for process hierarchies, and
 * GeneratePresentationSlides passes each entry to every template handler of the matching type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.WebServices.BaseInterface;

namespace Selvano.Reporting.PowerPoint
{
	public class PowerPointGenerator : IPowerPointGenerator
	{
		/// <summary>
		/// Loads the Aspose.Slides license by file name; any exception is swallowed, so
		/// construction never fails because of the license.
		/// </summary>
		public PowerPointGenerator()
		{
			try
			{
				((Aspose.Slides.License)new Aspose.Slides.License()).SetLicense("selvano.aspose.lic");
			}
#pragma warning disable 0168
			catch (global::System.Exception ex)
			{
			}
#pragma warning restore 0168
		}

		#region Public interface

		/// <summary>
		/// Forwards to DebugLog.Log with a fixed second argument of 1; all tracing in this class
		/// goes through here.
		/// </summary>
		static void DebugLog(string msg)
		{
			Selvano.Reporting.PowerPoint.DebugLog.Log(msg, 1);
		}

		static string GetPresentationInformation(Aspose.Slides.Presentation pres)
		{
			return Selvano.Reporting.PowerPoint.DebugLog.GetPresentationInformation(pres);
		}

		/// <summary>
		/// Returns a two-element array [slideshow ID, template ID] for the current user and creates
		/// either object when the user has none; on a service fault it returns a single empty
		/// string instead.
		/// </summary>
		public string[] GetObjectIds(IService svc, string sessionId)
		{
			var currentUser = Utils.GetCurrentUser(svc, sessionId);
			string template = null;
			string slideshow = null;
			DebugLog("Getting object ID's for user " + currentUser);

			// Asks for non-temporary slideshow objects under PO, each with its creator and
			// istemplate properties.
			var result = svc.QueryObjects(sessionId, "[PO].subobjects", @"typename=""PowerPoint slideshow"" AND istemporary=""0""", "", @"creator,istemplate", "");
			if (result.ChildElements != null)
			{
				foreach (Selvano.WebServices.BaseInterface.Objects.ResultObject v in result.ChildElements)
				{
					if (v.ChildElements != null)
					{
						// Reset for each object; istemplate is only honored after this object's
						// creator property has matched, so it relies on creator coming before
						// istemplate in the child list.
						bool validUser = false;
						foreach (Selvano.WebServices.BaseInterface.Objects.GenericElement child in v.ChildElements)
						{
							var prop = child as Selvano.WebServices.BaseInterface.Objects.Property;
							if (prop != null)
							{
								if (prop.Name.ToLower() == "creator" && prop.Value == currentUser)
								{
									validUser = true;
								}
								else if (validUser && prop.Name.ToLower() == "istemplate")
								{
									// When several of the user's objects match, the last one in
									// the result wins for each kind; values other than "1" or "0"
									// are ignored.
									switch (prop.Value)
									{
										case "1":
											template = v.Id;
											break;
										case "0":
											slideshow = v.Id;
											break;
									}
								}
							}
						}
					}
				}
			}

			try
			{
				if (template == null)
				{
					try
					{
						//template not found, let's create one
						DebugLog("Reading template from file");
						{

							// Looks for the base presentation file in the last PATH entry ending
							// in \WebServices and falls back to the working directory; PATH is
							// split on ';', the Windows separator.
							var path = Environment.GetEnvironmentVariable("PATH");
							string loc = ".";
							if (path != null)
								foreach (string s in path.Split(';'))
									if (s.EndsWith(@"\WebServices"))
										loc = s;

							var input = System.IO.File.OpenRead(loc + @"\SELVANO PowerPoint base.ppt");
							byte[] data;
							try
							{
								data = new byte[input.Length];//may fail if file is too big
								input.Read(data, 0, (int)input.Length);
							}
							finally
							{
								input.Close();
							}

							//insert in object server
							template = svc.CreateObject(sessionId, "PO", "powerpointslideshow", "Default template", "", new string[][] { new string[] { "istemplate", "1" }, new string[] { "istemporary", "0" } }, "ClearParents=true");
							// Stores the file bytes on the new template object's "slideshow"
							// binary property, which is the property the other methods read and
							// write.
							svc.SetBinaryData(sessionId, template, "slideshow", new Selvano.WebServices.BaseInterface.Objects.BinaryData(data, "template.ppt", "application/vnd.ms.powerpoint"), "");
						}
					}
					catch (global::System.Exception ex)
					{
						// A fault from the service yields [""] rather than an exception; any other
						// failure is rethrown with the message prefixed.
						if (ex is System.ServiceModel.FaultException<SelvanoException>)
							return new string[] { "" };
						throw SelvanoException.Make(ExceptionSeverity.Normal, "Error while loading template: " + ex.Message);
					}
				}

				// A missing working slideshow is created as an object with istemplate "0"; no
				// binary data is attached to it here.
				if (slideshow == null)
				{
					//create one
					slideshow = svc.CreateObject(sessionId, "PO", "powerpointslideshow", "PowerPoint slideshow", "", new string[][] { new string[] { "istemplate", "0" }, new string[] { "istemporary", "0" } }, "ClearParents=true");
				}
			}
#pragma warning disable 0168
			catch (global::System.Exception ex)
			{
				DebugLog("Exception?! " + ex.Message);
				// This outer handler also receives the exception thrown by the template branch
				// above.
				if (ex is System.ServiceModel.FaultException<SelvanoException>)
					return new string[] { "" };
				throw SelvanoException.Make(ex.Message);
			}
#pragma warning restore 0168

			DebugLog("Returning [" + slideshow + ", " + template + "]");
			return new string[] { slideshow, template };
		}

		/// <summary>
		/// Reports whether the slideshow can be loaded as a presentation; any exception counts as
		/// invalid.
		/// </summary>
		public bool IsBinaryValidFile(IService svc, string sessionId, string slideshowId)
		{
			try
			{
				DebugLog("Checking for valid powerpoint with ID " + slideshowId);
				return Utils.GetSlideshow(svc, sessionId, slideshowId, false) != null;
			}
#pragma warning disable 0168
			catch
			{
				return false;
			}
#pragma warning restore 0168
		}

		/// <summary>
		/// Returns 0 when Utils finds no presentation for the ID.
		/// </summary>
		public int SlideAmount(IService svc, string sessionId, string slideshowId)
		{
			Aspose.Slides.Presentation presentation = Utils.GetSlideshow(svc, sessionId, slideshowId, false);
			if (presentation != null)
			{
				DebugLog("Returning slide count " + presentation.Slides.Count);
				return presentation.Slides.Count;
			}
			else
			{
				DebugLog("Did not find slideshow for ID " + slideshowId);
				return 0;
			}

		}

		public System.IO.Stream PreviewImage(IService svc, string sessionId, string slideshowId, int slideIdx)
		{
			// Serves the cached preview bytes, or renders and caches them on a miss; the returned
			// stream wraps that byte array.
			return new System.IO.MemoryStream(Utils.GetCachedPreviewImage(svc, sessionId, slideshowId, slideIdx) ?? Utils.CachePreviewImage(svc, sessionId, slideshowId, slideIdx, null, null));
		}

		/// <summary>
		/// Clears both the cached and the stored presentation by passing null to each.
		/// </summary>
		public void EmptySlideshow(IService svc, string sessionId, string slideshowId)
		{
			DebugLog("Emptying slideshow " + slideshowId);
			Utils.CacheSlideshow(svc, sessionId, slideshowId, null);
			Utils.SaveSlideshow(svc, sessionId, slideshowId, null);
		}

		/// <summary>
		/// slideList holds zero-based indices, while Aspose.Slides positions are one-based, which
		/// is why lookups add 1.
		/// </summary>
		public void RemoveSlides(IService svc, string sessionId, string slideshowId, int[] slideList)
		{
			// The log text is built before the early returns, so nothing is logged for empty input
			// or a missing slideshow.
			var msg = slideList.Aggregate("Removing [", (current, slide) => current + slide + ", ") + "] from slideshow with ID " + slideshowId;
			if (slideshowId == "" || slideList.Length == 0)
				return;
			Aspose.Slides.Presentation slideshow = Utils.GetSlideshow(svc, sessionId, slideshowId, false);
			if (slideshow == null)
				return;
			DebugLog(msg + ", before: " + GetPresentationInformation(slideshow));

			// Removing as many indices as there are slides is treated as removing everything, so
			// the stored data is cleared instead.
			if (slideList.Length == slideshow.Slides.Count)
			{
				EmptySlideshow(svc, sessionId, slideshowId);
				return;
			}

			lock (slideshow)
			{
				// Slide references are collected before any removal because each Remove shifts
				// later positions, and later position lookups would then hit the wrong slide.
				Aspose.Slides.Slide[] slides = new Aspose.Slides.Slide[slideList.Length];
				for (int i = 0; i < slideList.Length; i++)
					slides[i] = slideshow.GetSlideByPosition(slideList[i] + 1);

				foreach (var slide in slides)
				{
					slideshow.Slides.Remove(slide);
				}
			}
			Utils.SaveSlideshow(svc, sessionId, slideshowId, slideshow);
			Utils.CacheSlideshow(svc, sessionId, slideshowId, slideshow);
			// Slides before the lowest removed index are unchanged, so previews are regenerated
			// only from that index on; for example, removing [4, 2] refreshes from 2.
			Utils.CachePreviewImages(svc, sessionId, slideshowId, slideshow, slideList.Min());

			DebugLog(msg + ", after: " + GetPresentationInformation(slideshow));
		}

		/// <summary>
		/// Moves the slides at the zero-based indices in slideList: a positive targetIdx places
		/// them after slide targetIdx, and zero or a negative value places them before slide
		/// -targetIdx, keeping slideList's order.
		/// </summary>
		public void MoveSlides(IService svc, string sessionId, string slideshowId, int[] slideList, int targetIdx)
		{
			List<Aspose.Slides.Slide> slides = new List<Aspose.Slides.Slide>();
			var msg = slideList.Aggregate("Moving [", (current, slide) => current + slide + ", ") + "] in slideshow with ID " + slideshowId + " to index " + targetIdx;
			if (slideshowId == "" || slideList.Length == 0)
				return;
			Aspose.Slides.Presentation slideshow = Utils.GetSlideshow(svc, sessionId, slideshowId, false);
			if (slideshow == null)
				return;
			DebugLog(msg + ", before: " + GetPresentationInformation(slideshow));
			//move slides
			lock (slideshow)
			{
				//remove moved
				for (int i = 0; i < slideshow.Slides.Count; i++)
				{
					// Collects the slides that stay, in their current order.
					if (!slideList.Any(slideIdx => i == slideIdx))
						slides.Add(slideshow.GetSlideByPosition(i + 1));
				}

				//get new index: the slides that stay before the target place, which also holds when
				//the target slide is itself moved
				if (targetIdx > 0)
					targetIdx = slides.Count(slide => slide.SlidePosition <= targetIdx + 1);
				else
					targetIdx = slides.Count(slide => slide.SlidePosition < -targetIdx + 1);

				//remove and insert moved slides
				for (int i = slideList.Length - 1; i >= 0; i--)
				{
					//get reference to slide we want to move
					var slide = slideshow.GetSlideByPosition(slideList[i] + 1);
					// Inserting in reverse slideList order at a fixed index leaves the moved
					// slides in slideList order. For example, with five slides 0-4, slideList [1]
					// and targetIdx 3, the staying positions are 1,3,4,5 and three of them are ≤
					// 4, so slide 1 goes to index 3, giving 0,2,3,1,4. With targetIdx -3, the
					// positions below 4 give 2, so the order becomes 0,2,1,3,4.
					if (targetIdx == slides.Count)
						slides.Add(slide);
					else
						slides.Insert(targetIdx, slide);
				}

				//fix positions
				for (int i = 0; i < slides.Count; i++)
				{
					// Renumbering has to come last, because the lookups above still rely on the
					// original positions.
					slides[i].SlidePosition = i + 1;
				}
			}
			Utils.SaveSlideshow(svc, sessionId, slideshowId, slideshow);
			Utils.CacheSlideshow(svc, sessionId, slideshowId, slideshow);
			// Every preview is regenerated, since any slide may have shifted.
			Utils.CachePreviewImages(svc, sessionId, slideshowId, slideshow);
			DebugLog(msg + ", after: " + GetPresentationInformation(slideshow));
		}

		/// <summary>
		/// Copies every slide of the source presentation onto the end of the target; a missing
		/// target gets a new presentation, and a missing source throws.
		/// </summary>
		public void AppendSlideshows(IService svc, string sessionId, string toSlideshowId, string fromSlideshowId)
		{
			//get to slideshow or create one
			var toSlideshow = Utils.GetSlideshow(svc, sessionId, toSlideshowId, false);
			//get slideshow data of slideshow to copy from
			var fromSlideshow = Utils.GetSlideshow(svc, sessionId, fromSlideshowId, false);
			bool created = false;
			if (fromSlideshow == null)
				throw SelvanoException.Make("No such object ID: " + fromSlideshowId);

			// Index of the first appended slide, so that only previews from there on are
			// regenerated.
			int offset;
			if (toSlideshow == null)
			{
				toSlideshow = new Aspose.Slides.Presentation();
				created = true;
				offset = 0;
			}
			else
				offset = toSlideshow.Slides.Count;
			DebugLog("Appending from " + GetPresentationInformation(fromSlideshow) + " to created==" + created + " " + GetPresentationInformation(toSlideshow));
			// Each clone goes to LastSlidePosition + 1, so the source order is kept; for a
			// presentation created here, the slide at position 1, which comes before the clones,
			// is dropped afterwards.
			lock (toSlideshow)
			{
				//Clone slides to end of our new ppt
				for (int i = 0; i < fromSlideshow.Slides.Count; i++)
				{
					//append new slide
					fromSlideshow.CloneSlide(fromSlideshow.GetSlideByPosition(i + 1), toSlideshow.Slides.LastSlidePosition + 1, toSlideshow, new System.Collections.SortedList());
				}

				//remove first created
				if (created)
					toSlideshow.Slides.Remove(toSlideshow.GetSlideByPosition(1));
			}
			Utils.CacheSlideshow(svc, sessionId, toSlideshowId, toSlideshow);
			// When the target was created here, offset is 0 and every preview is regenerated.
			Utils.CachePreviewImages(svc, sessionId, toSlideshowId, toSlideshow, offset);
			//save it
			Utils.SaveSlideshow(svc, sessionId, toSlideshowId, toSlideshow);
			DebugLog("After appending: " + GetPresentationInformation(toSlideshow));

		}

		static TagRelation CreateTagRelation(SlideType type, string element, string options)
		{
			DebugLog("Creating tag relation, type: " + type + ", element: " + element + ", options: " + options);
			return new TagRelation() { Type = type, Element = element, Options = options };
		}

		/// <summary>
		/// Adds a flowchart relation for every process level reachable from each hierarchy root of
		/// the model; a model with no roots is rejected.
		/// </summary>
		static void FetchProcessRootsAndParse(IService svc, string sessionId, List<TagRelation> elements, string modelId)
		{
			DebugLog("FetchProcessRootsAndParse for model " + modelId + ", element count before: " + elements.Count);
			var rootList = svc.QueryObjects(sessionId, "[" + modelId + "].HierarchyRoots(hierarchy=\"processlevels\")", "", "", "", "");
			if (rootList == null || rootList.ChildElements == null || rootList.ChildElements.Count == 0)
				throw SelvanoException.Make(ExceptionSeverity.Normal, "Model with ID " + modelId + " not found.");
			foreach (Selvano.WebServices.BaseInterface.Objects.GenericElement resultElement in rootList.ChildElements)
			{
				if (resultElement is Selvano.WebServices.BaseInterface.Objects.ResultObject)
				{
					// Fetches the root together with all recursively related levels, each with its
					// name and related IDs, so the parse below needs no further queries.
					var root = svc.QueryObjects(sessionId, "[" + ((Selvano.WebServices.BaseInterface.Objects.ResultObject)resultElement).Id + "].Related(hierarchy=\"processlevels\", keeporiginals=\"true\", recursive=\"true\")", "", "", "name,related(hierarchy=\"processlevels\")", "");
					ParseRecursiveProcessSet(root, elements, ((Selvano.WebServices.BaseInterface.Objects.ResultObject)resultElement).Id);
				}
			}
			DebugLog("Element count after: " + elements.Count);
		}

		/// <summary>
		/// Walks rs depth-first from rootObject: it appends a Flowchart relation for that object
		/// and then recurses into each ID in its comma-separated "related" property, so parents
		/// come before children. An ID not present in rs adds nothing, and the same rs is passed
		/// down, so the emptiness check only triggers at the top.
		/// </summary>
		static void ParseRecursiveProcessSet(Selvano.WebServices.BaseInterface.Objects.ResultSet rs, List<TagRelation> elements, string rootObject)
		{
			if (rs == null || rs.ChildElements == null || rs.ChildElements.Count == 0)
				throw SelvanoException.Make(ExceptionSeverity.Normal, "Process level with ID " + rootObject + " not found");
			foreach (Selvano.WebServices.BaseInterface.Objects.GenericElement resultObject in rs.ChildElements)
			{
				// An object listed more than once in rs is added once per occurrence.
				if (resultObject is Selvano.WebServices.BaseInterface.Objects.ResultObject && ((Selvano.WebServices.BaseInterface.Objects.ResultObject)resultObject).Id == rootObject)
				{
					elements.Add(CreateTagRelation(SlideType.Flowchart, rootObject, ""));
					if (resultObject.ChildElements != null)
					{
						foreach (string target in
							from attribute in resultObject.ChildElements
							where attribute is Selvano.WebServices.BaseInterface.Objects.Property && ((Selvano.WebServices.BaseInterface.Objects.Property)attribute).Name == "related"
							from s in ((Selvano.WebServices.BaseInterface.Objects.Property)attribute).Value.Split(new char[] { ',' })
							select s)
						{
							ParseRecursiveProcessSet(rs, elements, target);
						}
					}
				}
			}
		}

		/// <summary>
		/// objects, types and options are parallel arrays and must have the same non-zero length;
		/// unknown types are skipped silently.
		/// </summary>
		public void AddSlides(IService svc, string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options)
		{
			if (objects.Length != types.Length || types.Length != options.Length || objects.Length == 0)
				throw SelvanoException.Make("Invalid parameters");

			DebugLog("Addslides called for slideshow ID " + slideshowId + ", template ID " + templateId + ", objects [" + string.Join(", ", objects) + "], types [" + string.Join(", ", types) + "], options [" + string.Join(", ", options) + "]");

			List<TagRelation> elements = new List<TagRelation>();

			for (int i = 0; i < objects.Length; i++)
			{
				switch (types[i])
				{
					case "flowchart":
						if (options[i] == "recursive")
						{
							// True when the ID has at most one '.'; for example, "A.1" is handled
							// as a model and expanded from its hierarchy roots, while "A.1.2" is
							// handled as a single process level with its subtree.
							if (objects[i].IndexOf('.') == objects[i].LastIndexOf('.'))
							{
								FetchProcessRootsAndParse(svc, sessionId, elements, objects[i]);
								break;
							}
							var rs1 = svc.QueryObjects(sessionId, "[" + objects[i] + "].Related(hierarchy=\"processlevels\", keeporiginals=\"true\", recursive=\"true\")", "", "", "name,related(hierarchy=\"processlevels\")", "");
							ParseRecursiveProcessSet(rs1, elements, objects[i]);
							break;
						}
						// A non-recursive flowchart ignores its option.
						elements.Add(CreateTagRelation(SlideType.Flowchart, objects[i], ""));
						break;
					case "scorecard":
						elements.Add(CreateTagRelation(SlideType.Scorecard, objects[i], options[i]));
						break;
					case "strategymap":
						elements.Add(CreateTagRelation(SlideType.Strategymap, objects[i], options[i]));
						break;
					case "scorecardgraph":
						elements.Add(CreateTagRelation(SlideType.Scorecardgraph, objects[i], options[i]));
						break;
					case "analysis":
						elements.Add(CreateTagRelation(SlideType.Analysis, objects[i], options[i]));
						break;
				}
			}
			DebugLog("Parsed [" + string.Join(", ", objects) + "] -> [" + string.Join(", ", elements.ToArray().Select(s => (s.Element))) + "]");

			//Load templates
			GeneratePresentationSlides(svc, sessionId, slideshowId, templateId, elements);
		}

		#endregion

		/// <summary>
		/// Applies each relation to the target presentation using the template's handlers, then
		/// stores and caches the result.
		/// </summary>
		static void GeneratePresentationSlides(IService svc, string sessionId, string slideshowId, string templateId, IEnumerable<TagRelation> elements)
		{
			//get to slideshow or create one
			var toSlideshow = Utils.GetSlideshow(svc, sessionId, slideshowId, false);
			//get template (and some additional data)
			var template = Utils.GetSlideshow(svc, sessionId, templateId, true);
			bool created = false;
			if (toSlideshow == null)
			{
				// A missing target is requested again with true as the last argument; the slide at
				// position 1 is later removed if other slides were added after it.
				toSlideshow = Utils.GetSlideshow(svc, sessionId, slideshowId, true);
				created = true;
			}
			lock (toSlideshow)
			{
				// With an empty slideshow ID, all but one slide are removed so that generation
				// starts from a single slide; the result is then cached but not saved.
				if (slideshowId == "")
				{
					while (toSlideshow.Slides.Count > 1)
					{
						toSlideshow.Slides.Remove(toSlideshow.GetSlideByPosition(1));
					}
				}

#pragma warning disable 0168
				try
				{
					DebugLog("Slideshow with ID " + slideshowId + " before: " + GetPresentationInformation(toSlideshow));

					//create all slides of request
					foreach (TagRelation element in elements)
					{
						AddSlide(svc, sessionId, toSlideshow, template, element);
					}
					//remove first created
					if (created)
					{
						// At least one slide is kept, so a request that added nothing leaves the
						// initial slide in place.
						if (toSlideshow.Slides.Count > 1)
							toSlideshow.Slides.Remove(toSlideshow.GetSlideByPosition(1));
					}
				}
				finally
				{
#pragma warning restore 0168
					// Runs even when a handler throws, so slides added before the failure are
					// still saved and cached while the exception propagates.
					DebugLog("Slideshow with ID " + slideshowId + " after: " + GetPresentationInformation(toSlideshow));
					if (slideshowId != "")
					{
						//write to ppt file
						System.IO.Stream output = new System.IO.MemoryStream();
						toSlideshow.Write(output);
						// The presentation is written to memory and copied into an array sized
						// from the stream length.
						byte[] data = new byte[output.Length]; //may fail if file is too big
						// Rewinds the stream, because Write leaves the position at its end.
						output.Seek(0, System.IO.SeekOrigin.Begin);
						output.Read(data, 0, (int)output.Length);
						svc.SetBinaryData(sessionId, slideshowId, "slideshow", new Selvano.WebServices.BaseInterface.Objects.BinaryData(data, "presentation.ppt", "application/vnd.ms.powerpoint"), "");
					}

					Utils.CacheSlideshow(svc, sessionId, slideshowId, toSlideshow);
					Utils.CachePreviewImages(svc, sessionId, slideshowId, toSlideshow);
				}
			}
		}

		/// <summary>
		/// Handlers are read from the template on every call; each handler with a matching type
		/// handles the element, so several may add slides, and if none matches the element is
		/// skipped.
		/// </summary>
		static void AddSlide(IService svc, string sessionId, Aspose.Slides.Presentation slideshow, Aspose.Slides.Presentation template, TagRelation element)
		{
			var handlers = Utils.GetHandlers(template);
			DebugLog("Iterating for " + element.Element + " through [" + string.Join(", ", handlers.Select(x => x.Tag + "(" + x.Slides.Count + " slides)")) + "]");

			foreach (var handler in handlers)
			{
				if (handler.Type == element.Type)
					handler.HandleElement(svc, sessionId, slideshow, template, element.Element, element.Options);
			}
		}
	}
}
