/*
 * Turns query plan XML into display output in two ways: the whole plan or deadlock XML is run
 * through an XSLT stylesheet embedded in the assembly to produce HTML, and a single plan operator
 * is summarised as plain text. The operator summary finds the first element whose name contains
 * "RelOp" and removes the nested RelOp elements so that later searches see only that operator's
 * own details. It then appends titled sections for the object, sort columns, predicates,
 * residuals, outer references and output columns, using the two Format helpers. Elements are
 * matched by substring of XName.ToString(), which includes any "{namespace}" prefix, so namespaced
 * plan elements still match. Failures are passed to App.EnqueueException, and the caller gets an
 * empty or partial string instead of an exception.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Timers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using priteZaCommon;
using ContextMenu = System.Windows.Controls.ContextMenu;
using File = System.IO.File;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Timer = System.Windows.Forms.Timer;
using System.Xml.Schema;
using System.Text.Json;
using System.Runtime.Serialization.Json;
using Microsoft.Data.SqlClient.DataClassification;

namespace quateRo.View
{
    public static class ExePlanHelper
    {

        /// <summary>
        /// Return an HTML version of the query plan XML text so it can be displayed in a the default browser or embedded IE web control in a window.
        /// </summary>
        /// <param name="planText">The query plan XML or deadlock xml to be transformed into a diagram, using the embedded quateRo.defaults.xsl stylesheet.</param>
        /// <returns></returns>
        public static string BuildDeadlockXmlHtml(string planText)
        {

            // Null or empty input returns an empty string before the stylesheet is loaded.
            if (string.IsNullOrEmpty(planText))
                return "";
            // The stopwatch and memory readings are used only for Debug output.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            Debug.WriteLine("Starting BuildPlanXmlHtml(), Mem: " + Helper.GetCurrentMb().ToString() + " Mb");
            // Reserves room for 10,000,000 characters up front so that large HTML output does not
            // force repeated buffer growth; the XmlWriter below writes into this builder.
            StringBuilder sb = new StringBuilder(10000000);
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                string[] mfn = a.GetManifestResourceNames();
                // Must match the manifest resource name exactly; if it does not, the stream is
                // null, XmlReader.Create throws, and the general catch leaves the builder empty so
                // "" is returned.
                string xslresourceName = "quateRo.defaults.xsl";


                Debug.WriteLine("BuildPlanXmlHtml() 1 , Mem: " + Helper.GetCurrentMb().ToString() + " Mb");

                using (Stream stream = a.GetManifestResourceStream(xslresourceName))
                {
                    // The stylesheet is loaded and compiled again on every call; nothing is cached
                    // between calls.
                    var myXslTrans = new XslCompiledTransform();
                    using (XmlReader reader = XmlReader.Create(stream))
                    {
                        myXslTrans.Load(reader);

                        Debug.WriteLine("BuildPlanXmlHtml() 2 , Mem: " + Helper.GetCurrentMb().ToString() + " Mb");

                        // Disposing the writer at the end of this using block flushes its output
                        // into sb, which must happen before sb.ToString() is read.
                        using (XmlWriter writer = XmlWriter.Create(sb))
                        using (var xmlReader = XmlReader.Create(new StringReader(planText)))
                        {
                            myXslTrans.Transform(xmlReader, writer);
                        }
                    }

                    Debug.WriteLine("BuildPlanXmlHtml() 3 , Mem: " + Helper.GetCurrentMb().ToString() + " Mb");

                    myXslTrans = null;

                }
            }
            catch (OutOfMemoryException oex)
            {
                // Out-of-memory is caught separately so that the input length is logged; after
                // either catch the method still returns whatever sb holds, which may be empty or
                // partial HTML.
                Debug.WriteLine("Out of mem exception in BuildPlanXmlHtml, planText.Length: " + planText.Length.ToString());
                App.EnqueueException(oex, "BuildPlanXmlHtml");
                Debug.WriteLine("BuildPlanXmlHtml EXCEPTION " + sw.ElapsedMilliseconds.ToString() + ", Mem: " + Helper.GetCurrentMb().ToString() + " Mb");




            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                App.EnqueueException(ex, "BuildPlanXmlHtml");
                Debug.WriteLine("BuildPlanXmlHtml EXCEPTION " + sw.ElapsedMilliseconds.ToString() + ", Mem: " + Helper.GetCurrentMb().ToString() + " Mb");

            }

            Debug.WriteLine("BuildPlanXmlHtml done in " + sw.ElapsedMilliseconds.ToString() + ", Mem: " + Helper.GetCurrentMb().ToString() + " Mb");


            return sb.ToString();

        }





        /// <summary>
        /// Builds the tooltip-style text for one operator from its XML fragment, with section
        /// headers such as "Predicate:" separated by blank lines. For example, an Object with
        /// Database "[db]", Schema "[dbo]", Table "[T]" and Index "[IX]" adds
        /// "Object:\n[db].[dbo].[T].[IX]".
        /// </summary>
        public static string GetPlanOperatorText(string opXml)
        {
            if (string.IsNullOrEmpty(opXml))
                return "";

            string txt = "";
            try
            {
                XDocument x = XDocument.Parse(opXml);
                // First throws if no element name contains "RelOp"; the catch then makes the
                // method return "". This check is case-sensitive, unlike the upper-cased checks
                // that follow.
                XElement xRelOp = x.Descendants().First(e => e.Name.ToString().Contains("RelOp"));

                Debug.WriteLine("removing child relops: " + xRelOp.Descendants().Where(e => e.Name.ToString().Contains("RelOp")).Count().ToString());
                // Removes nested operators from the parsed copy so that every later Descendants
                // search reads only this operator's own details and not those of its child
                // operators.
                xRelOp.Descendants().Where(e => e.Name.ToString().Contains("RelOp")).Remove();
                XElement xobject = xRelOp.Descendants().FirstOrDefault(e => e.Name.ToString().ToUpper().Contains("OBJECT"));

                if (xobject != null)
                {
                    txt += "\nObject:\n";
                    if (xobject.Attribute("Database") != null)
                        txt += xobject.Attribute("Database").Value;
                    if (xobject.Attribute("Schema") != null)
                        txt += "." + xobject.Attribute("Schema").Value;
                    if (xobject.Attribute("Table") != null)
                        txt += "." + xobject.Attribute("Table").Value;
                    if (xobject.Attribute("Index") != null)
                        txt += "." + xobject.Attribute("Index").Value;
                    if (xobject.Attribute("Alias") != null)
                        txt += "\nAlias: " + xobject.Attribute("Alias").Value;
                    if (xobject.Attribute("IndexKind") != null)
                        txt += "\nType:" + xobject.Attribute("IndexKind").Value;
                }

                // Every descendant whose name contains "SORT" adds its own "Order By" section, so
                // several such elements give several sections.
                IEnumerable<XElement> xsorts = xRelOp.Descendants().Where(e => e.Name.ToString().ToUpper().Contains("SORT"));
                foreach (XElement xsort in xsorts)
                {
                    txt += FormatColumnReferencesString(xsort, "Order By");
                }

                // Picks the first descendant whose name marks an operator kind; the predicate,
                // residual and outer-reference sections below search only inside this element.
                XElement xelement = xRelOp.Descendants()
                    .FirstOrDefault(e =>
                        e.Name.ToString().ToUpper().Contains("INDEX") ||
                        e.Name.ToString().ToUpper().Contains("TABLE") ||
                        e.Name.ToString().ToUpper().Contains("HASH") ||
                        e.Name.ToString().ToUpper().Contains("MERGE") ||
                        e.Name.ToString().ToUpper().Contains("FILTER") ||
                        e.Name.ToString().ToUpper().Contains("NESTEDLOOPS")
                        || e.Name.ToString().ToUpper().Contains("COMPUTESCALAR")

                        || e.Name.ToString().ToUpper().Contains("AGGREGATE"));

                if (xelement != null)
                {

                    // The ComputeScalar and Aggregate checks are independent, so a name matching
                    // both would add both sections.
                    if (xelement.Name.ToString().ToUpper().Contains("COMPUTESCALAR"))
                    {
                        txt += FormatScalarOperatorString(xelement, "Scalar Operator");
                    }

                    if (xelement.Name.ToString().ToUpper().Contains("AGGREGATE"))
                    {
                        txt += FormatScalarOperatorString(xelement, "Aggregate");
                    }

                    XElement xpredicate = xelement.Descendants()
                        .FirstOrDefault(e =>
                            e.Name.ToString().ToUpper().Contains("PREDICATE"));

                    if (xpredicate != null)
                    {
                        XElement xscalarp = xpredicate.Descendants().FirstOrDefault(e => e.Name.ToString().ToUpper().Contains("SCALAROPERATOR"));
                        if (xscalarp != null)
                        {
                            txt += "\n\nPredicate:\n";
                            // ScalarString is read here without a null check, unlike in
                            // FormatScalarOperatorString, so a ScalarOperator without it throws
                            // and the whole method returns "".
                            txt += xscalarp.Attribute("ScalarString").Value;
                        }
                    }


                    XElement xproberesidual = xelement.Descendants()
                        .FirstOrDefault(e =>
                            e.Name.ToString().ToUpper().Contains("PROBERESIDUAL"));

                    // No null check is needed: FormatScalarOperatorString returns "" for a null
                    // element.
                    txt += FormatScalarOperatorString(xproberesidual, "Probe Residual");


                    XElement xbuildresidual = xelement.Descendants()
                        .FirstOrDefault(e =>
                            e.Name.ToString().ToUpper().Contains("BUILDRESIDUAL"));

                    txt += FormatScalarOperatorString(xbuildresidual, "Build Residual");


                    XElement xresidual = xelement.Descendants()
                        .FirstOrDefault(e =>
                            e.Name.ToString().ToUpper().Contains("RESIDUAL"));


                    // "RESIDUAL" also matches ProbeResidual and BuildResidual, so the generic
                    // "Where" section is added only when neither of those was found; this keeps
                    // the same expression from being listed twice.
                    if (xresidual != null && xproberesidual == null && xbuildresidual == null)
                    {
                        XElement xscalarp = xresidual.Descendants().FirstOrDefault(e => e.Name.ToString().ToUpper().Contains("SCALAROPERATOR"));
                        if (xscalarp != null)
                        {
                            txt += "\n\nWhere:\n";
                            txt += xscalarp.Attribute("ScalarString").Value;
                        }
                    }


                    // Despite its name, xscalar holds the OuterReferences element.
                    XElement xscalar = xelement.Descendants()
                        .FirstOrDefault(e =>
                            e.Name.ToString().ToUpper().Contains("OUTERREFERENCES"));

                    if (xscalar != null)
                    {
                        txt += FormatColumnReferencesString(xscalar, "Outer References");
                    }
                }

                // The output list is searched across the whole operator, not only inside the
                // operator-kind element picked above.
                XElement xlist = xRelOp.Descendants().FirstOrDefault(e => e.Name.ToString().ToUpper().Contains("OUTPUTLIST"));

                txt += FormatColumnReferencesString(xlist, "Output List (Columns)");
                // Removes the leading newline characters of the first section; for example
                // "\n\nPredicate:\nx > 1" becomes "Predicate:\nx > 1".
                txt = txt.TrimStart(Environment.NewLine.ToCharArray());
                return txt;
            }
            catch (Exception ex)
            {
                // Logged under a different label than the method name; execution then falls
                // through to return "".
                App.EnqueueException(ex, "LoadXmlPlanOperationObjectText");
            }

            return "";
        }

        /// <summary>
        /// Returns "\n\n" + title + ":\n" followed by every descendant ColumnReference as
        /// Database.Schema.Table.Column, with absent attributes skipped. For example, two
        /// references to columns [a] and [b] of [db].[dbo].[T] give "[db].[dbo].[T].[a],
        /// [db].[dbo].[T].[b]".
        /// </summary>
        public static string FormatColumnReferencesString(XElement xelement, string title)
        {
            string txt = "";
            // A null element gives "", so callers can pass FirstOrDefault results directly; a
            // non-null element with no references still yields the heading alone.
            if (xelement != null)
            {
                txt += "\n\n" + title + ":\n";
                IEnumerable<XElement> xcr = xelement.Descendants().Where(e => e.Name.ToString().ToUpper().Contains("COLUMNREFERENCE"));
                bool bsep = false;
                foreach (XElement x in xcr)
                {
                    // The flag puts ", " only between entries, never before the first one.
                    if (bsep)
                        txt += ", ";

                    if (x.Attribute("Database") != null)
                        txt += x.Attribute("Database").Value;
                    if (x.Attribute("Schema") != null)
                        txt += "." + x.Attribute("Schema").Value;
                    if (x.Attribute("Table") != null)
                        txt += "." + x.Attribute("Table").Value;
                    if (x.Attribute("Column") != null)
                        txt += "." + x.Attribute("Column").Value;
                    bsep = true;
                }

                return txt;
            }

            return "";
        }


        /// <summary>
        /// Returns a titled section holding the ScalarString of the first ScalarOperator below the
        /// element. It returns "" for a null element or when there is no ScalarOperator, and the
        /// heading alone when the attribute is missing. Descendants excludes the element itself, so
        /// passing a ScalarOperator directly finds nothing.
        /// </summary>
        public static string FormatScalarOperatorString(XElement xelement, string title)
        {
            string txt = "";
            if (xelement != null)
            {

                XElement xscalarp = xelement.Descendants().FirstOrDefault(e => e.Name.ToString().ToUpper().Contains("SCALAROPERATOR"));
                if (xscalarp != null)
                {
                    txt += "\n\n" + title + ":\n";
                    if (xscalarp.Attribute("ScalarString") != null)
                        txt += xscalarp.Attribute("ScalarString").Value;
                }

                return txt;
            }

            return "";
        }
    }
}
