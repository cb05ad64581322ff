/*
 * Renders an image produced by the service into each template slide the handler collects, then
 * fills text tags on each copy. HandleElement fetches the image once and clones each slide in
 * Slides to the end of the output slideshow. It gathers the angle-bracket tags on the clone,
 * queries the service for those names, and replaces the handler's own tag shape with the picture.
 * Property values from the first result child replace their tags, and leftover tags are blanked.
 * The four subclasses differ only in tag name and slide type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Aspose.Slides;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using System.Drawing;
using System.IO;

namespace Selvano.Reporting.PowerPoint
{
	partial class Handlers
	{
		internal class GraphHandler : SlideHandler
		{
			protected GraphHandler( string tag, SlideType type )
				: base( tag, type )
			{
			}

			static IEnumerable<string> FindTags( Slide slide )
			{
				var tags = new List<string> ();
				// Group 1 holds the text inside the brackets, so "Due <date>" yields "date".
				var regex = new Regex( @"<([^>]+)>" );

				foreach ( Shape shape in slide.Shapes )
				{
					if ( shape.TextFrame != null && shape.TextFrame.Text != null )
						tags.AddRange( regex.Matches( shape.TextFrame.Text ).Cast<Match>().Select( match => match.Groups[ 1 ].ToString() ) );
				}

				DebugLog( "Found " + tags.Count + " tags in slide " + slide );

				return tags;
			}

            public override void HandleElement(IService svc, string sessionId, Presentation slideshow, Presentation template, string element, string options)
			{
                BinaryData result = svc.GetGraph(sessionId, element, options);

                Picture picture = new Picture(slideshow, new Bitmap(new MemoryStream(result.Content)));
                DebugLog("Handling slides for session " + sessionId + ", slideshow " + GetPresentationInformation(slideshow) + ", template " + GetPresentationInformation(template) + 
                        ", element " + element + ", options " + options + ", slide count " + Slides.Count);


                foreach (Slide origSlide in Slides)
                {
                    Slide newSlide = template.CloneSlide(origSlide, slideshow.Slides.LastSlidePosition + 1, slideshow, new System.Collections.SortedList());


                    var tags = FindTags(newSlide).ToList();

                    // Tag names go as one comma-separated list, e.g. "date,owner", with the
                    // element in square brackets.
                    ResultSet tagResult = svc.QueryObjects(sessionId, "[" + element + "]", "", "", string.Join(",", tags), "");

                    ReplaceTag(newSlide, "<" + Tag + ">", picture);

                    // Only the first child of the result is read; a null or empty result leaves
                    // every tag for the blanking pass below.
                    if (tagResult != null && tagResult.ChildElements.Count > 0)
                    {
                        foreach (Property p in tagResult.ChildElements[0].ChildElements.OfType<Property>())
                        {
                            ReplaceTag(newSlide, "<" + p.Name + ">", p.Value);
                        }
                    }

                    // Tags the query did not fill become a single space.
                    foreach (string tag in tags)
                    {
                        ReplaceTag(newSlide, "<" + tag + ">", " ");
                    }

                    // The picture overload only swaps a shape whose whole text is the tag, so any
                    // other occurrence is blanked here.
                    ReplaceTag(newSlide, "<" + Tag + ">", " ");
                }
			}
		}

		internal class FlowchartHandler : GraphHandler
		{
			public FlowchartHandler() : base( "flowchart", SlideType.Flowchart ) { }
		}

		internal class ScorecardHandler : GraphHandler
		{
			public ScorecardHandler() : base( "scorecard", SlideType.Scorecard ) { }
		}

		internal class StrategymapHandler : GraphHandler
		{
			public StrategymapHandler() : base( "strategymap", SlideType.Strategymap ) { }
		}

		internal class ScorecardGraphHandler : GraphHandler
		{
			public ScorecardGraphHandler() : base( "scorecardgraph", SlideType.Scorecardgraph ) { }
		}
	}
}
