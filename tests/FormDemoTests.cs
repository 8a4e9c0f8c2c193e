/*
 * Drives a shown FormDemo window through its buttons in step order and checks its status label,
 * which buttons are enabled, the texts of the message boxes each click raises, and the Employee
 * rows left in the table. Click closes message boxes from a timer while a button's handler waits
 * on them. Walk replays the first steps so each test starts from a fresh window. Rows reads the
 * table through the tests' own factory, which sees the same rows the form writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NHibernate;
using NHibernate.Cfg;
using Xunit;

namespace NHibernateBasics.Tests
{
    /// <summary>
    /// Drives a shown FormDemo through its buttons, as a user would
    /// </summary>
    public class FormDemoTests
    {
        /// <summary>
        /// The buttons in the order of the steps, Configure first
        /// </summary>
        static readonly string[] Buttons = { "myButtonConfigure", "myButtonClearDB", "myButtonInsertData",
            "myButtonRetrieveData", "myButtonCompare", "myButtonDelete", "myButtonDisplay" };

        /// <summary>
        /// A factory of the tests' own, on the program's configuration, to look at the table
        /// </summary>
        static readonly ISessionFactory Factory = new Configuration().Configure().BuildSessionFactory();

        static Control Find(Form form, string name)
        {
            // Looks only among the form's direct child controls and yields null for an unknown
            // name, so a cast or Enabled check on a misspelt name throws.
            return form.Controls[name];
        }

        /// <summary>
        /// Clicks a button and returns the texts of the message boxes it showed, closing each
        /// </summary>
        static List<string> Click(Form form, string name)
        {
            List<string> texts = new List<string>();
            // A message box runs its own modal loop that keeps pumping messages, so this timer's
            // ticks still fire while PerformClick is blocked inside the handler.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // The box forms are found by type name and copied with ToList, because Close
                    // changes OpenForms while it is being enumerated.
                    foreach (Form box in Application.OpenForms.Cast<Form>()
                        .Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // The shown text is read from a non-public field of the box form, since
                        // the form exposes no public property for it.
                        texts.Add((string)box.GetType()
                            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                // The timer is disposed when the using block ends, so it only closes boxes raised
                // while the click is running.
                timer.Start();
                ((Button)Find(form, name)).PerformClick();
            }
            return texts;
        }

        /// <summary>
        /// Clicks the first steps in order and returns the message boxes of the last one
        /// </summary>
        static List<string> Walk(Form form, int steps)
        {
            // Each Click overwrites this, so only the last step's boxes are returned; with zero
            // steps the result stays null.
            List<string> texts = null;
            for (int i = 0; i < steps; i++)
                texts = Click(form, Buttons[i]);
            return texts;
        }

        static IList<Employee> Rows()
        {
            // A new session per call keeps NHibernate's first-level cache from serving stale rows,
            // and ordering by ID puts Jack before Jill because they are inserted in that order.
            using (ISession session = Factory.OpenSession())
                return session.CreateCriteria<Employee>().List<Employee>().OrderBy(e => e.ID).ToList();
        }

        static FormDemo Show()
        {
            FormDemo form = new FormDemo();
            form.Show();
            return form;
        }

        [Fact]
        public void StartShowsWindowWithOnlyConfigureEnabled()
        {
            using (FormDemo form = Show())
            {
                Assert.Equal("NHibernate Basics", form.Text);
                Assert.True(Find(form, "myButtonConfigure").Enabled);
                foreach (string name in Buttons.Skip(1))
                    Assert.False(Find(form, name).Enabled, name);
            }
        }

        [Fact]
        public void ConfigureBuildsSessionAndCanBeRepeated()
        {
            // Declared outside the using block so the factory can still be checked after the form
            // has been disposed.
            ISessionFactory factory;
            using (FormDemo form = Show())
            {
                for (int i = 0; i < 2; i++)
                {
                    Click(form, "myButtonConfigure");

                    Assert.Equal("Configuration over...", Find(form, "myLabelStatus").Text);
                    Assert.True(Find(form, "myButtonClearDB").Enabled);
                }
                // The form's private factory field is read by reflection after the second
                // Configure, so only the last factory built is checked.
                factory = (ISessionFactory)typeof(FormDemo)
                    .GetField("mySessionFactory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            }

            // Closing the window closes the session and the factory
            Assert.True(factory.IsClosed);
        }

        [Fact]
        public void ClearDatabaseRemovesEveryRow()
        {
            // A row is saved first so that the table is known to be non-empty before the clear
            // step runs.
            using (ISession session = Factory.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                session.Save(new Employee { Name = "Joe" });
                transaction.Commit();
            }
            using (FormDemo form = Show())
            {
                Assert.NotEmpty(Rows());
                // Two steps are Configure, then Clear DB.
                Walk(form, 2);

                Assert.Empty(Rows());
                Assert.Equal("Database cleaned...", Find(form, "myLabelStatus").Text);
                Assert.True(Find(form, "myButtonInsertData").Enabled);
            }
        }

        [Fact]
        public void SaveInsertsJackAndJillWithDatabaseIds()
        {
            using (FormDemo form = Show())
            {
                Walk(form, 3);

                IList<Employee> rows = Rows();
                Assert.Equal(new[] { "Jack", "Jill" }, rows.Select(e => e.Name));
                // Assumes the database hands out identity values starting above zero, so a
                // positive ID shows the key came from the insert.
                Assert.True(rows[0].ID > 0);
                Assert.Equal("Data saved to database...", Find(form, "myLabelStatus").Text);
            }
        }

        [Fact]
        public void LoadShowsEachRow()
        {
            using (FormDemo form = Show())
            {
                // Four steps end with Retrieve, which shows one message box per row, so texts
                // holds exactly two entries.
                List<string> texts = Walk(form, 4);

                IList<Employee> rows = Rows();
                Assert.Equal(new[] { "ID: " + rows[0].ID + " Name: Jack", "ID: " + rows[1].ID + " Name: Jill" }, texts);
                Assert.Equal("Data loading completed...", Find(form, "myLabelStatus").Text);
            }
        }

        [Fact]
        public void CompareFindsTheSavedInstances()
        {
            using (FormDemo form = Show())
            {
                // Single fails unless Compare shows exactly one box holding both comparison lines.
                string text = Walk(form, 5).Single();

                Assert.Contains("Comparing Class Object Jack and DB Object Jack. Result = True", text);
                Assert.Contains("Comparing Class Object Jill and DB Object Jill. Result = True", text);
            }
        }

        [Fact]
        public void DeleteRemovesJack()
        {
            using (FormDemo form = Show())
            {
                Walk(form, 6);

                Assert.Equal(new[] { "Jill" }, Rows().Select(e => e.Name));
                Assert.True(Find(form, "myButtonDisplay").Enabled);
            }
        }

        [Fact]
        public void DisplayListsRowsLeftAndEndsTheRun()
        {
            using (FormDemo form = Show())
            {
                string text = Walk(form, 7).Single();

                // Trim drops any whitespace the Display text carries around the one remaining row.
                Assert.Equal("ID: " + Rows().Single().ID + " Name: Jill", text.Trim());
                // After Display only Configure stays enabled, so a new run must begin with it.
                foreach (string name in Buttons)
                    Assert.Equal(name == "myButtonConfigure", Find(form, name).Enabled);
            }
        }

        [Fact]
        public void ConfigureAgainPartWayStartsOver()
        {
            using (FormDemo form = Show())
            {
                Walk(form, 4);
                Click(form, "myButtonConfigure");
                // Skip(2) leaves Clear DB out of this check, since Configure enables it.
                foreach (string name in Buttons.Skip(2))
                    Assert.False(Find(form, name).Enabled, name);

                // The replay runs Clear DB again, so only the second run's Jack and Jill rows
                // remain.
                List<string> texts = Walk(form, 4);

                Assert.Equal(new[] { "Jack", "Jill" }, Rows().Select(e => e.Name));
                Assert.Equal(2, texts.Count);
            }
        }
    }
}
