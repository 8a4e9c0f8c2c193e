using System.Windows.Forms;
using Xunit;

namespace NHibernateBasics.Tests
{
    /// <summary>
    /// Drives a shown FormDemo through its buttons, as a user would
    /// </summary>
    public class FormDemoTests
    {
        static readonly string[] StepButtons = { "myButtonClearDB", "myButtonInsertData",
            "myButtonRetrieveData", "myButtonCompare", "myButtonDelete", "myButtonDisplay" };

        static Control Find(Form form, string name)
        {
            return form.Controls[name];
        }

        [Fact]
        public void StartShowsWindowWithOnlyConfigureEnabled()
        {
            using (FormDemo form = new FormDemo())
            {
                form.Show();

                Assert.Equal("NHibernate Basics", form.Text);
                Assert.True(Find(form, "myButtonConfigure").Enabled);
                foreach (string name in StepButtons)
                    Assert.False(Find(form, name).Enabled, name);
            }
        }

        [Fact]
        public void ConfigureBuildsSessionAndCanBeRepeated()
        {
            using (FormDemo form = new FormDemo())
            {
                form.Show();
                for (int i = 0; i < 2; i++)
                {
                    ((Button)Find(form, "myButtonConfigure")).PerformClick();

                    Assert.Equal("Configuration over...", Find(form, "myLabelStatus").Text);
                    Assert.True(Find(form, "myButtonClearDB").Enabled);
                }
            }
        }
    }
}
