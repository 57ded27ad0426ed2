/*
 * Drives the main form's rule grid, the rule form and the process button through Eto controls and
 * the underlying Windows Forms grid, and checks the grid against the rules table. Refresh calls a
 * private main-form method by reflection. Open posts an action that shows a window and waits until
 * Ui.Find returns it. Set writes values into named fields according to each control's type, and
 * Click raises the grid's own mouse events on an item's row. The two tests use these to add, edit,
 * move and remove rules, and to run processing and tick Requeue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Xunit;
using swf = System.Windows.Forms;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    using Core;
    using Entities;
    using Properties;
    using UI;
    using UI.Controls;
    using Util;

    public class RuleUiTests
    {
        /// <summary>
        /// The method is looked up as a private instance method. A wrong name makes GetMethod
        /// return null, so the Invoke fails.
        /// </summary>
        internal static void Refresh(MainForm main, string method) =>
            Ui.Run(() => typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, null));

        internal static T Open<T>(Action a, out Func<bool> done) where T : Window
        {
            // The returned function reports when the posted action has finished, and callers wait
            // on it after saving.
            done = Ui.Post(a);
            Ui.Wait(() => Ui.Find<T>() != null);
            return Ui.Find<T>();
        }

        internal static void Set(Window w, params (string field, object value)[] fields) => Ui.Run(() =>
        {
            // Each value is cast to its control's type: bool for check boxes, string for text and
            // for drop-downs (set by key), int for steppers. Other controls are passed over.
            foreach (var (f, v) in fields)
                switch (Ui.Field<object>(w, f))
                {
                    case CheckBox c: c.Checked = (bool)v; break;
                    case TextControl t: t.Text = (string)v; break;
                    case NumericStepper n: n.Value = (int)v; break;
                    case DropDown d: d.SelectedKey = (string)v; break;
                }
        });

        /// <summary>A click on the first cell of an item's row as Mono's grid raises it (a check box toggles).</summary>
        internal static void Click<T>(GridView grid, Func<T, bool> item, bool twice = false)
        {
            // The Eto grid wraps a Windows Forms DataGridView, whose non-public event methods are
            // called directly.
            var g = (swf.DataGridView)grid.ControlObject;
            // The row is found by the item's position in the data store, so the grid must show
            // rows in data-store order.
            var row = grid.DataStore.Cast<T>().ToList().FindIndex(i => item(i));
            void on(string name, EventArgs e) => typeof(swf.DataGridView).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(g, new object[] { e });
            // The current cell is set first so the handlers see that row as the current one.
            g.CurrentCell = g[0, row];
            on(twice ? "OnCellMouseDoubleClick" : "OnCellMouseClick", new swf.DataGridViewCellMouseEventArgs(0, row, 1, 1, new swf.MouseEventArgs(swf.MouseButtons.Left, twice ? 2 : 1, 1, 1, 0)));
            // Only a single click also raises a content click, which is the event that toggles a
            // check-box cell.
            if (!twice) on("OnCellContentClick", new swf.DataGridViewCellEventArgs(0, row));
        }

        /// <summary>
        /// Selects the row and presses the button in one UI-thread call, so the button acts on that
        /// row.
        /// </summary>
        internal static void Click<T>(EnhancedGridView grid, Func<T, bool> item, Button button) =>
            Ui.Run(() => { Click(grid.GridView, item); button.PerformClick(); });

        [Fact]
        public void RulesAreAddedEditedMovedAndRemoved()
        {
            var main = Ui.LoggedIn();
            var grid = Ui.Field<EnhancedGridView>(main, "_rulesGridView");
            var db = SQLiteUtils.GetInstance();
            // Only names starting with Ui are compared, so rules left by other tests do not
            // disturb the order checks.
            string[] ui(IEnumerable<Rule> rules) => rules.Select(r => r.Name).Where(n => n.StartsWith("Ui")).ToArray();
            void order(params string[] names)
            {
                Assert.Equal(names, Ui.Run(() => ui(grid.GridView.DataStore.Cast<Rule>())));
                // The table is read in its Order column, so the grid and the stored order must
                // agree.
                Assert.Equal(names, ui(db.Table<Rule>().OrderBy(r => r.Order)));
            }
            void click(string name, Button b) => Click<Rule>(grid, r => r.Name == name, b);
            var folder = Sample.Folder();

            foreach (var name in new[] { "UiA", "UiB" })
            {
                var form = Open<RuleForm>(grid.AddEntryButton.PerformClick, out var added);
                var save = Ui.Field<Button>(form, "saveButton");
                Ui.Run(() =>
                {
                    var options = Ui.Field<TabPage>(form, "optionsTab");
                    ((TabControl)options.Parent).SelectedPage = options;
                    Click<OptionsAttribute>(Ui.Field<GridView>(form, "optionsGrid"), o => o.Attribute == RuleAttribute.PrependOrderAndItemNumberToFileName);
                });
                Set(form, ("ruleNameField", name), ("ruleTypeField", "ProductNameOrUrlMatches"), ("valueMatchesField", "card"), ("formatFilenameField", "{order}-{f}.{x}"));
                // For the first rule, saving without a destination path must be refused with the
                // validation message before the path is filled in.
                if (name == "UiA")
                    Assert.Equal(Resources.ValidDestinationPathForDownload, Ui.Answer(save.PerformClick));
                Set(form, ("downloadToPathField", folder));
                // Save is posted because it closes the modal form, and the wait covers the form's
                // return.
                Ui.Post(save.PerformClick);
                Ui.Wait(added);
            }
            order("UiA", "UiB");
            var rule = db.Table<Rule>().First(r => r.Name == "UiB");
            Assert.Equal((RuleType.ProductNameOrUrlMatches, folder, "card", "{order}-{f}.{x}"), (rule.Type, rule.DestinationPath, rule.ValueMatches, rule.FilenamePattern));

            // Double-clicking a row must open the form for editing that rule.
            var edit = Open<RuleForm>(() => Click<Rule>(grid.GridView, r => r.Name == "UiB", true), out var edited);
            Set(edit, ("ruleNameField", "UiC"));
            Ui.Post(Ui.Field<Button>(edit, "saveButton").PerformClick);
            Ui.Wait(edited);
            order("UiA", "UiC");

            // Moving UiC up swaps it with UiA, and moving it down puts them back.
            click("UiC", grid.MoveEntryUpButton);
            order("UiC", "UiA");
            click("UiC", grid.MoveEntryDownButton);
            order("UiA", "UiC");
            click("UiA", grid.RemoveEntryButton);
            click("UiC", grid.RemoveEntryButton);
            order();
        }

        [Fact]
        public void ProcessShowsProcessedAndQueuedItemsAndATickedRequeueIsStored()
        {
            var main = Ui.LoggedIn();
            Server.Login();
            var db = SQLiteUtils.GetInstance();
            Rule rule(string name, int order) => new Rule { SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = name, Order = order, DestinationPath = Sample.Folder() };
            // The first rule takes only flyer items and holds them until 10 unique jobs are
            // queued. The second rule sets only name, order and path, and picks up the card item.
            var queueing = rule("Queue", 0);
            (queueing.Type, queueing.ValueMatches, queueing.EnableQueuing, queueing.MininumThreshold, queueing.MaxHoldHours) = (RuleType.ProductNameOrUrlMatches, "flyer", true, 10, 24);
            db.InsertAll(new[] { queueing, rule("Process", 1) });
            // The rules were written straight to the database, so the main form's rule list has to
            // be reloaded.
            Refresh(main, "refreshRules");
            var process = Ui.Field<Button>(main, "processButton");
            var processed = Ui.Field<EnhancedGridView>(main, "_processedItemsGridView").GridView;
            var queued = Ui.Field<EnhancedGridView>(main, "_queuedItemsGridView").GridView;
            try
            {
                Ui.Run(process.PerformClick);
                // The wait ends once the button is enabled again, with 90 passed as the wait's
                // limit.
                Ui.Wait(() => Ui.Run(() => process.Enabled), 90);

                var item = Ui.Run(() => processed.DataStore.Cast<ProcessedItem>().Single(i => i.OrderNumber == 1001));
                Assert.Equal((1, "Process"), (item.ItemSequence, item.RuleName));
                var q = Ui.Run(() => queued.DataStore.Cast<QueuedGrid>().Single(i => i.OrderNumber == 1001));
                // Item 2 of order 1001 must appear under the queuing rule with quantity 1000 and
                // the unique-jobs label.
                Assert.Equal(("Queue", 2, 1000m, "Number of Unique Jobs"), (q.RuleName, q.OrderItemSeq, q.Quantity, q.QueuType));

                // Clicking the first cell of the processed row toggles its Requeue box, and the
                // new value must already be stored.
                Ui.Run(() => Click<ProcessedItem>(processed, p => p == item));
                Assert.True(db.Table<ProcessedItem>().First(p => p.Id == item.Id).Requeue);
            }
            finally
            {
                // The login is restored and the rules reloaded even when an assertion fails.
                Server.Login();
                Refresh(main, "refreshRules");
            }
        }
    }
}
