/*
 * Fills a Word .docx template from a table of named text values, and is exposed to COM callers.
 * Callers register values with AddMacro, then call UpdateMacros, which copies the input file and
 * walks every content control in the copy's main document part. A control whose alias contains "IF
 * " or "ЕСЛИ " is kept or deleted according to IsConditionMet. Any other control is replaced by
 * its content, with the text set to the value registered under its alias. A value holding line
 * breaks is spread over several copies of the content, or down a table column when the control
 * wraps a table cell.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using System.Xml.Linq;

namespace DocXConstructor
{
	[Guid("4475864b-0eb2-4baf-b3fb-a4ebdf372d2c"), ProgId("DocXConstructor.DocXConstructor")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class DocXConstructor
	{
		/// <summary>
		/// Maps a content control alias, or the left operand of a condition, to its text; the
		/// constructor creates it empty.
		/// </summary>
		private Dictionary<string, string> macroTable;
		private string filePathValue;

		/// <summary>
		/// Returns true only when the whole string matches "IF|ЕСЛИ name op value", name is a
		/// registered macro and the comparison holds; anything else, including an unknown name,
		/// gives false.
		/// </summary>
		public bool IsConditionMet(string condition)
		{
			bool result = false;

			// Group 2 is the macro name, group 3 the operator and group 4 the literal right
			// operand, which may be empty; IgnoreCase also lets "if" and "contains" match.
			Match m = Regex.Match(condition, @"^(IF|ЕСЛИ){1}\s+(\S+)\s*(=|<>|<|>|CONTAINS|DOESN'T CONTAIN|СОДЕРЖИТ|НЕ СОДЕРЖИТ){1}\s*(\S*)$", RegexOptions.IgnoreCase);

			if (m.Success)
			{
				string leftOp = m.Groups[2].Value;
				// Upper-casing lets the checks below use the upper-case operator names whatever
				// case the input used.
				string op = m.Groups[3].Value.ToUpperInvariant();
				string rightOp = m.Groups[4].Value;

				if (!string.IsNullOrWhiteSpace(leftOp) && !string.IsNullOrWhiteSpace(op) && macros.ContainsKey(leftOp))
				{
					string sLeftOp = macros[leftOp].Trim();

					DateTime dtLeftOp = DateTime.Today;
					DateTime dtRightOp = DateTime.Today;

					// Dates are tried first, then numbers, then text, each only if both sides
					// parse; CONTAINS operators are handled only in the text branch, so with two
					// dates or two numbers they give false.
					if (DateTime.TryParse(sLeftOp, out dtLeftOp) && DateTime.TryParse(rightOp, out dtRightOp))
					{
						int compareResult = DateTime.Compare(dtLeftOp, dtRightOp);
						if (op.Equals("="))
							result = compareResult == 0;
						else if (op.Equals("<>"))
							result = !(compareResult == 0);
						else if (op.Equals(">"))
							result = compareResult > 0;
						else if (op.Equals("<"))
							result = compareResult < 0;
					}
					else
					{
						float iLeftOp = 0;
						float iRightOp = 0;

						// Example: "IF Count > 5" with Count registered as "7" parses 7 and 5 and
						// yields true.
						if (float.TryParse(sLeftOp, out iLeftOp) && float.TryParse(rightOp, out iRightOp))
						{
							if (op.Equals("="))
								result = iLeftOp == iRightOp;
							else if (op.Equals("<>"))
								result = !(iLeftOp == iRightOp);
							else if (op.Equals(">"))
								result = iLeftOp > iRightOp;
							else if (op.Equals("<"))
								result = iLeftOp < iRightOp;
						}
						else
						{
							if (op.Equals("="))
								result = sLeftOp == rightOp;
							else if (op.Equals("<>"))
								result = sLeftOp != rightOp;
							else if (op.Equals(">"))
								result = sLeftOp.Length > rightOp.Length;
							else if (op.Equals("<"))
								result = sLeftOp.Length < rightOp.Length;
							else if (op.Equals("CONTAINS") || op.Equals("СОДЕРЖИТ"))
								result = (sLeftOp.ToLower().Contains(rightOp.ToLower()));
							else if (op.Equals("DOESN'T CONTAIN") || op.Equals("НЕ СОДЕРЖИТ"))
								result = !(sLeftOp.ToLower().Contains(rightOp.ToLower()));
						}
					}
				}
			}

			return result;
		}

		private Dictionary<string, string> macros
		{
			get { return this.macroTable; }
			set { this.macroTable = value; }
		}

		private string filePath
		{
			get { return this.filePathValue; }
			set { this.filePathValue = value; }
		}

		public void AddMacro(string key, string value)
		{
			// The first value registered for a key wins; later adds with the same key, and null
			// keys or values, are ignored.
			if (key != null && value != null && !macros.ContainsKey(key))
				macros.Add(key, value);
		}

		public void UpdateMacros(string inputFilePath, string outputFilePath)
		{
			XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

			char[] rowTokensDelim = {'\r', '\n'};

			// The output is rebuilt from a fresh copy of the input, so every edit lands in the
			// copy.
			File.Delete(outputFilePath);
			File.Copy(inputFilePath, outputFilePath);

			using ( WordprocessingDocument package = WordprocessingDocument.Open(outputFilePath, true) )
			{
				OpenXmlPart documentPart = package.MainDocumentPart;
				XDocument xdoc = documentPart.GetXDocument();

				// This query is lazy and FirstOrDefault re-runs it on each pass; every branch
				// below takes the current control out of the tree, so the next pass finds the next
				// remaining one, including controls nested in content just unwrapped.
				var contentControls = xdoc.Descendants(w + "sdt");
				var contentControl = contentControls.FirstOrDefault();
				while(contentControl != null)
				{
					var alias = contentControl.Descendants(w + "alias").FirstOrDefault()?.Attribute(w + "val")?.Value ?? string.Empty;
					// A met condition unwraps the control and keeps its content; a failed or
					// malformed one deletes the control with its content.
					if (alias.Contains("IF ") || alias.Contains("ЕСЛИ "))
					{
						if (IsConditionMet(alias))
						{
							var contentControlContent = contentControl.Element(w + "sdtContent");
							contentControl.ReplaceWith(contentControlContent?.Elements());
						}
						else
						{
							contentControl.Remove();
						}
						
					}
					else
					{
						var contentControlContent = contentControl.Element(w + "sdtContent");
						if (contentControlContent != null)
						{
							// An alias with no registered value puts a placeholder message naming
							// the alias into the document.
							string result = macros.ContainsKey(alias) ? macros[alias] : string.Format("МАКРОПЕРЕМЕННАЯ {0} НЕ ОЗНАЧЕНА", alias);
							// Empty entries are dropped, so "a\r\nb" gives two tokens, not three.
							var tokens = result.Split(rowTokensDelim, StringSplitOptions.RemoveEmptyEntries);

							if (!string.IsNullOrEmpty(result) && tokens.Count() >= 2)
							{
								// Here the control wraps a whole cell; position is its 1-based
								// column and rowPosition the 1-based row.
								if (contentControl.Parent.Name == w + "tr")
								{
									var tr = contentControl.Parent;
									var tbl = tr.Parent;
									var position = contentControl.ElementsBeforeSelf(w + "tc").Count() + 1;
									var rowPosition = tr.ElementsBeforeSelf(w + "tr").Count() + 1;

									XElement contentControlContentWithToken = contentControlContent.Descendants(w + "t").FirstOrDefault();
									if (contentControlContentWithToken != null)
										contentControlContentWithToken.Value = tokens[0];

									contentControl.ReplaceWith(contentControlContent.Elements());

									for (int i = 1; i < tokens.Count(); i++)
									{
										XElement newContentControlContent = new XElement(contentControlContent);
										XElement newContentControlContentWithToken = newContentControlContent.Descendants(w + "t").FirstOrDefault();
										if (newContentControlContentWithToken != null)
											newContentControlContentWithToken.Value = tokens[i];

										XElement cell = null;

										// Token i goes to the i-th row after the current one, in
										// the same column, if that cell exists and holds no text.
										var nextRow = tr.ElementsAfterSelf().ElementAtOrDefault(i - 1);

										if (nextRow != null)
										{
											cell = nextRow.Elements(w + "tc").ElementAtOrDefault(position - 1);
											if (cell != null && cell.Descendants(w + "t").Count() > 0)
												cell = null;
										}
										if (cell == null)
										{
											// Otherwise a copy of the original row, with its
											// controls unwrapped and all text removed, is inserted
											// after the row holding the previous token; for i = 1,
											// index rowPosition - 1 is the current row.
											var newRow = new XElement(tbl.Elements(w + "tr").ElementAt(rowPosition - 1));
											tbl.Elements(w + "tr").ElementAt(rowPosition - 2 + i).AddAfterSelf(newRow);
											newRow.Elements(w + "sdt").ToList().ForEach(sdt => sdt.ReplaceWith(sdt.Element(w + "sdtContent")?.Elements()));
											newRow.Descendants(w + "t").Remove();
											cell = newRow.Elements(w + "tc").ElementAt(position - 1);
										}
										cell.ReplaceWith(newContentControlContent.Elements());
									}
								}
								else
								{
									foreach (var token in tokens)
									{
										// Each pass overwrites the same first text element, then
										// inserts copies of the content, since LINQ to XML clones
										// elements that already have a parent, giving one copy per
										// token in order.
										XElement contentControlContentWithToken = contentControlContent.Descendants(w + "t").FirstOrDefault();
										if (contentControlContentWithToken != null)
											contentControlContentWithToken.Value = token;

										contentControl.AddBeforeSelf(contentControlContent.Elements());
									}
									contentControl.Remove();
								}
							}
							else
							{
								// A single-line or empty value goes as is into the first text
								// element.
								XElement contentControlContentWithToken = contentControlContent.Descendants(w + "t").FirstOrDefault();
								if (contentControlContentWithToken != null)
									contentControlContentWithToken.Value = result;
								contentControl.ReplaceWith(contentControlContent.Elements());
							}
						}
						else
							contentControl.Remove();
					}

					contentControl = contentControls.FirstOrDefault();
				}
				documentPart.SaveXDocument(xdoc);
				package.Close();
			}
		}

		/// <summary>
		/// COM creation needs a public parameterless constructor; this one also creates the table
		/// every other method reads.
		/// </summary>
		public DocXConstructor()
		{
			macros = new Dictionary<string, string>();
		}
	}
}
