using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Aspose.Slides;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using System.Drawing;
using Selvano.WebServices;

namespace Selvano.Reporting.PowerPoint
{
	/// <summary>
	/// Base class for all slide handlers that handle the injecting of one property tree
    /// element for one template slide.
	/// </summary>
	internal abstract class SlideHandler
    {
        public abstract void HandleElement(IService svc, string sessionId, Presentation slideshow,
            Presentation template, string element, string options);

		/// <summary>
		/// The tag used when finding where to inject slides.
		/// </summary>
		public string Tag { get; private set; }

		/// <summary>
		/// The slide type.
		/// </summary>
		public SlideType Type { get; private set; }

		/// <summary>
		/// A list of all the slides in the presentation template that contain the specified tag.
		/// </summary>
		public List<Slide> Slides { get; private set; }

        public static void DebugLog(string msg)
        {
            Selvano.Reporting.PowerPoint.DebugLog.Log(msg, 1);
        }

        public static string GetPresentationInformation(Presentation pres)
        {
            return Selvano.Reporting.PowerPoint.DebugLog.GetPresentationInformation(pres);
        }

		protected SlideHandler( string tag, SlideType type )
		{
			Tag = tag;
			Type = type;

			Slides = new List<Slide>();

			DebugLog( "Created SlideHandler for <" + tag + ">, type " + type );
		}

		/// <summary>
		/// Replaces all instances of the specified tag with the specified text in the specified slide.
		/// All new text is assigned attributes copied from the first run of the original text.
		/// </summary>
		/// <param name="slide">The slide in which all instances of <paramref name="tag"/> will be replaced</param>
		/// <param name="tag">The tag to replace</param>
		/// <param name="txt">The text to replace the tag with</param>
		protected static void ReplaceTag( Slide slide, string tag, string txt )
		{
            foreach (Shape s in slide.Shapes)
            {
                var frame = s.TextFrame;

                // The tag is used as a regular expression and matched without regard to case, so
                // tags containing regex metacharacters would match differently.
                if (frame != null && Regex.IsMatch(frame.Text, tag, RegexOptions.IgnoreCase))
                {
                    // Formatting is snapshotted before the text is set, because assigning
                    // frame.Text rebuilds the paragraphs and drops their run attributes.
                    List<Paragraph> oldParas = new List<Paragraph>();

                    foreach (Paragraph para in frame.Paragraphs)
                    {
                        Paragraph newPara = new Paragraph();
                        oldParas.Add(newPara);

                        foreach (Portion p in para.Portions)
                        {
                            var newPortion = new Portion();
                            newPara.Portions.Add(newPortion);

                            CopyPortionAttributes(p, newPortion);
                        }
                    }

                    frame.Text = Regex.Replace(frame.Text, tag, txt, RegexOptions.IgnoreCase);

                    // Setting the text may leave fewer paragraphs and portions than before, so only
                    // those that remain get their old attributes back.
                    for (int i = 0; i < oldParas.Count && i < frame.Paragraphs.Count; ++i)
                    {
                        for (int j = 0; j < oldParas[i].Portions.Count && j < frame.Paragraphs[i].Portions.Count; ++j)
                        {
                            CopyPortionAttributes(oldParas[i].Portions[j], frame.Paragraphs[i].Portions[j]);
                        }
                    }
                }
            }
		}

		protected static void ReplaceTag( Slide slide, string tag, Picture pic )
		{
			Shape s = null;
			foreach ( Shape shape in slide.Shapes )
			{
				// The whole shape text must equal the tag, ignoring case, and the last such shape
				// is the one replaced.
				if ( shape.TextFrame != null && shape.TextFrame.Text.ToLower() == tag.ToLower() )
					s = shape;
			}

			if ( s == null )
			{
				DebugLog( "No shape in slide " + slide + " with tag " + tag );
				return;
			}

			// Crop image
			int sWidth = s.Width;
			int sHeight = s.Height;
			int sX = s.X;
			int sY = s.Y;

			// The image is fitted inside the shape keeping its aspect ratio and centred on the
			// loose axis. A 200x100 shape and a 100x100 image give wRatio 2 and hRatio 1, so the
			// image becomes 100 wide and sX moves 50 to the right.
			float wRatio = (float) sWidth / (float) pic.Image.Width;
			float hRatio = (float) sHeight / (float) pic.Image.Height;

			if ( wRatio > hRatio )
			{
				sX += (int) ( ( sWidth - pic.Image.Width * hRatio ) / 2.0f );
				sWidth = (int) ( pic.Image.Width * hRatio );
			}
			else
			{
				sY += (int) ( ( sHeight - pic.Image.Height * wRatio ) / 2.0f );
				sHeight = (int) ( pic.Image.Height * wRatio );
			}

			DebugLog( "Replaced shape in slide " + slide + " with tag " + tag + " -> " + pic );

			// The placeholder shape is removed and the picture frame takes its centred bounds.
			slide.Shapes.Remove( s );
			var idx = slide.Parent.Pictures.Add( pic );
			slide.Shapes.AddPictureFrame( idx, sX, sY, sWidth, sHeight );
		}

		protected static void CopyPortionAttributes( Portion from, Portion to )
		{
			to.FontIndex = from.FontIndex;
			to.FontHeight = from.FontHeight;
			to.FontBold = from.FontBold;
			to.FontItalic = from.FontItalic;
			to.FontColor = from.FontColor;
			to.FontUnderline = from.FontUnderline;
		}

		protected static void CopyFillFormatAttributes( FillFormat from, FillFormat to )
		{
			to.Type = from.Type;

			to.BackColor = from.BackColor;
			to.ForeColor = from.ForeColor;

			to.GradientColorType = from.GradientColorType;
			to.GradientDegree = from.GradientDegree;
			to.GradientFillAngle = from.GradientFillAngle;
			to.GradientFillFocus = from.GradientFillFocus;
			to.GradientPreset = from.GradientPreset;
			to.GradientStyle = from.GradientStyle;

			to.PatternStyle = from.PatternStyle;
			to.PictureId = from.PictureId;

			to.RotateWithShape = from.RotateWithShape;

			// Gradient stops are copied only when the source has them, so an existing value on the
			// target is otherwise kept.
			if ( from.GradientStops != null )
				to.GradientStops = from.GradientStops;
		}
	}
}
