using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Aspose.Slides;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using System.Xml.XPath;

namespace Selvano.Reporting.PowerPoint
{
	partial class Handlers
	{
		internal class AnalysisHandler : SlideHandler
		{
			public AnalysisHandler()
				: base( "analysis", SlideType.Analysis )
			{
			}


			/// <summary>
			/// Bidirectional marks, line breaks, tabs and several Unicode spaces that plain
			/// trimming of cell text is expected to strip.
			/// </summary>
			static readonly char[] TrimChars = "\u200e\u200f\r\n\t\u0020\u00a0\u000b\u000c\u0085\u1680\u202f".ToCharArray();

			/// <summary>
			/// Copies the first slide in the template presentation with the specified title text as title, a table on the
			/// copied slide is initialized with the specific headers and the column amount.
			/// </summary>
            /// <param name="slideshow">Reference to the slideshow the resulted slide is added to</param>
            /// <param name="template">Reference to the template presentation the slide is copied from</param>
			/// <param name="slide">The slide to copy from the template</param>
			/// <param name="titleText">The view name (i.e. the title) to put to the list</param>
			/// <param name="headers">The headers in the table</param>
			/// <param name="colAmount">The desired amount of columns in the table</param>
			/// <param name="origHeight">Will be populated with the original height of the table in the slide to copy from</param>
			/// <returns>The Table found on the initialized slide or <c>null</c> if it could not be found.</returns>
			// NOTE: Currently not checking if table width is exceeded when initializing new slide.
			static Table InitializeTableSlide( Presentation slideshow, Presentation template, Slide slide, string titleText, string[] headers, int colAmount, out int origHeight )
			{
                Table tab = null;

				DebugLog( "Initializing table slide for slideshow " + GetPresentationInformation( slideshow ) + ", template " + GetPresentationInformation( template ) + ", slide " + slide +
					", title text " + titleText + ", header amount " + headers.Length + ", colAmount " + colAmount );

				origHeight = 0;

				int i;
				// The clone is appended at the end of the slideshow, so each overflow slide lands
				// after the previous one.
				Slide newSlide = template.CloneSlide( slide, slideshow.Slides.LastSlidePosition + 1, slideshow, new System.Collections.SortedList() );

				ReplaceTag( newSlide, "<viewname>", titleText );

				foreach ( Shape s in newSlide.Shapes )
				{
					// Only a table whose first cell reads "<analysis>" is used. If several match,
					// the last one in shape order wins.
					if ( s is Table && ( (Table)s ).GetCell( 0, 0 ).TextFrame.Text.Trim() == "<analysis>" )
						tab = (Table)s;
				}

				if ( tab == null )
					return null;

				// The template table's height is returned as the limit that rows may fill before
				// the table spills onto a new slide.
				origHeight = tab.Height;
				{
					int totWidth = tab.Width;

					// Rows are shrunk to 15 so that growth in tab.Height comes from cell content,
					// which makes the overflow test meaningful.
					for ( i = 0; i < tab.RowsNumber; ++i )
						tab.SetRowHeight( 
							i, 
							15 );

					// The original width is split evenly, for example 600 over 4 columns gives 150
					// each. The split uses the column count from before the add or delete below.
					for ( i = 0; i < tab.ColumnsNumber; ++i )
						tab.SetColumnWidth( i, totWidth / colAmount );

					// Surplus columns are removed from the left. Added columns are taken as
					// whatever AddColumn gives.
					while ( tab.ColumnsNumber != colAmount )
					{
						if ( tab.ColumnsNumber > colAmount )
							tab.DeleteColumn( 0 );
						else
							tab.AddColumn();
					}


					// Headers go into row 0, with GetCell taking the column index first.
					for ( i = 0; i < headers.Length; ++i )
						tab.GetCell( i, 0 ).TextFrame.Paragraphs[ 0 ].Portions[ 0 ].Text = headers[ i ];

					return tab;
				}
			}

            public override void HandleElement(Selvano.WebServices.BaseInterface.IService svc, string sessionId, Presentation slideshow, Presentation template, string element, string options)
			{
                XDocument data = null;

                try
                {
                    data = XDocument.Parse(element);
                }
                catch (Exception ex)
                {
                    throw SelvanoException.Make("Invalid table data to AnalysisHandler: " + ex);
                }

				// The input must contain a table element with a viewname and at least one tr with
				// a td, or the later First() and Element() calls would throw.
				if ( data == null || data.XPathSelectElement( "/table/tr/td" ) == null || data.XPathSelectElement( "/table/viewname" ) == null )
					throw SelvanoException.Make("Invalid table data to AnalysisHandler");

				// The number of cells in the first row sets both the header count and the column
				// count.
				int colAmount = data.Element( "table" ).Elements( "tr" ).First().Elements( "td" ).Count();

                string[] headers = new string[colAmount];

				int k = 0;
                DebugLog("Handling slides for session " + sessionId + ", slideshow " + slideshow + ", template " + template + 
                        ", element " + element + ", options " + options + ", slide count " + Slides.Count);

				foreach ( XElement cell in data.Element( "table" ).Elements( "tr" ).First().Elements( "td" ) )
				{
                    headers[k++] = cell.Value.Trim(TrimChars);
				}

				// Every tr after the first is a data row. Rows are consumed from the front and
				// carry over to the next template slide when a table overflows.
				var rows = data.Element( "table" ).Elements( "tr" ).First().ElementsAfterSelf().ToList();

				string viewName = data.Element( "table" ).Element( "viewname" ).Value.Trim(TrimChars);

				foreach ( Slide slide in Slides )
				{
					int origHeight;
					var tab = InitializeTableSlide( slideshow, template, slide, viewName, headers, colAmount, out origHeight );

					if ( tab == null )
						continue;

					// Headers are already initialized
					int firstRow, lastRow;
					// A one-row table has only the header row, so every data row has to be added.
					if ( tab.RowsNumber == 1 )
						firstRow = lastRow = 0;
					else
					{
						firstRow = 1;
						lastRow = tab.RowsNumber - 1;
					}

					int rowNum = firstRow;
					bool hasHeight = false;

					int rn = 1;
					while ( rows.Count > 0 )
					{
						XElement row = rows[ 0 ];

						// This cell acts as the style source for added rows and cycles through the
						// template's data rows.
						TextFrame cell = tab.GetCell( 0, rowNum ).TextFrame;

						int cellNum = 0;

						// Rows beyond the template's own rows are added on demand and then given
						// copied styling below.
						if ( rn > lastRow )
							tab.AddRow();

						foreach ( XElement column in row.Elements( "td" ) )
						{
							TextFrame newCell = tab.GetCell( cellNum, rn ).TextFrame;

							string txt;

							// A nested table is flattened to one line per subrow, with the
							// subcells joined by spaces.
							if ( column.Element( "table" ) != null )
							{
								// Column has subtable
								txt = "";
								foreach ( XElement subrow in column.Element( "table" ).Elements( "tr" ) )
								{
                                    txt += subrow.Elements("td").Aggregate("", (string current, XElement subcell) => current + subcell.Value.Trim(TrimChars) + " ").Trim() + "\n";
								}
							}
							else
								txt = column.Value;

							newCell.Text = txt.Trim(TrimChars);

							if ( rn > lastRow )
							{
								// Add style attributes copied from original cell.
								CopyFillFormatAttributes( cell.FillFormat, newCell.FillFormat );

								foreach ( Paragraph paragraph in newCell.Paragraphs )
								{
									paragraph.HasBullet = false;
									foreach ( Portion p in paragraph.Portions )
									{
										CopyPortionAttributes( cell.Paragraphs[ 0 ].Portions[ 0 ], p );
									}
								}
							}

							++cellNum;
						}

						// The first row on each slide is always kept, even if it alone exceeds the
						// height, so a single oversized row cannot loop forever.
						if ( hasHeight && tab.Height > origHeight )
						{
							// Overflow, delete current row and the template rows below it
							while ( tab.RowsNumber > rn ) tab.DeleteRow( tab.RowsNumber - 1 );

							// Create new slide with the remaining rows
							tab = InitializeTableSlide( slideshow, template, slide, viewName, headers, colAmount, out origHeight );

							// rn restarts at 1 because row 0 of the new table holds the headers.
							rowNum = firstRow;
							hasHeight = false;
							rn = 1;
						}
						else
						{
							hasHeight = true;
							rows.RemoveAt( 0 );

							if ( ++rowNum > lastRow ) rowNum = firstRow;
							++rn;
						}
					}

					// Template rows that were never filled are deleted from the bottom so no blank
					// styled rows remain.
					if ( rn <= lastRow )
					{
						// Delete the unused rows if they exist
						while ( rn++ <= lastRow ) tab.DeleteRow( tab.RowsNumber - 1 );
					}
				}
			}
		}
	}
}
