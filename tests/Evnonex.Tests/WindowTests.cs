/*
 * Builds MainForm and inspects its control tree. It expects three cards numbered 01 to 03, holding
 * a button, a hint box and a progress bar in that order, plus one brand strip, one pill inside a
 * panel, an advanced button, and a language combo box listing every I18n code. The second test
 * switches the combo box to zh and checks that the title and the last card relabel. It then checks
 * that the choice was remembered.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Evnonex.Tests
{
    public class WindowTests
    {
        [Fact]
        public void MainFormHasItsCardsAndControls()
        {
            using (MainForm form = new MainForm())
            {
                Card[] cards = form.Controls.OfType<Card>().ToArray();
                Assert.Equal(new[] { "01", "02", "03" }, cards.Select(c => c.Index));
                Assert.Single(form.Controls.OfType<BrandStrip>());
                Assert.Single(form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Pill>()));
                Assert.Single(cards[0].Controls.OfType<EvnonexButton>());
                Assert.Single(cards[1].Controls.OfType<HintBox>());
                Assert.Single(cards[2].Controls.OfType<EvnonexProgress>());
                Assert.Equal(I18n.Codes.Length, form.Controls.OfType<ComboBox>().Single().Items.Count);
                Assert.Contains(form.Controls.OfType<EvnonexButton>(), b => b.Text == I18n.T("btn_advanced"));
            }
        }

        [Fact]
        public void LanguageBoxRelabelsTheWindowAndIsRemembered()
        {
            // Starts from English whatever language an earlier test left, so the first title is a
            // known baseline.
            I18n.Apply("en");
            using (MainForm form = new MainForm())
            {
                string english = form.Text;
                ComboBox box = form.Controls.OfType<ComboBox>().Single();
                // Setting SelectedIndex alone must relabel, so the expected texts come from I18n.T
                // under the now-current language.
                box.SelectedIndex = Array.IndexOf(I18n.Codes, "zh");
                Assert.NotEqual(english, form.Text);
                Assert.Equal(I18n.T("app_title_serial"), form.Text);
                Assert.Equal(I18n.T("card_update"), form.Controls.OfType<Card>().Last().Title);

                I18n.Apply("en");
                // After Apply("en"), Load bringing Lang back to zh shows the combo box choice was
                // stored, not only applied.
                I18n.Load();
                Assert.Equal("zh", I18n.Lang);
                // Selecting en again leaves the remembered language as English for later tests.
                box.SelectedIndex = Array.IndexOf(I18n.Codes, "en");
            }
        }
    }
}
