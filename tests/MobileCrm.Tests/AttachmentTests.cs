/*
 * Exercises note (annotation) forms end to end. Each test opens a form through FormManager and,
 * where a dialog or private handler stands in the way, reaches it through reflection or a polling
 * timer. It then checks the saved entity and its blob content. Each test instance gets its own
 * temp folder, a saved parent account and a ConfigurationTests object, all released in Dispose.
 * The shared collection makes these tests run one at a time with the other DataTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using Xunit;
using WinForms = System.Windows.Forms;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Notes with a file, on the first-start configuration (the LegacyV1 resource) and the WinForms platform:
    /// the note form's File tab takes a file, the save keeps its name, type, size and content, a saved note shows
    /// its file again with the viewer's commands and saves it back to disk.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class AttachmentTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the GUID gives each test its own folder.
        /// </summary>
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmAttachmentTests-" + Guid.NewGuid().ToString("N"));
        readonly DynamicEntity m_account;

        /// <summary>
        /// A field initializer, so it runs before the constructor body saves the account below.
        /// </summary>
        readonly ConfigurationTests m_config = new ConfigurationTests();

        public AttachmentTests()
        {
            Directory.CreateDirectory(m_storage);
            // The saved account is the objectid target of the notes the tests create.
            m_account = new DynamicEntity("account");
            m_account.InitializeNewEntity();
            m_account.TrySetValue("name", "Contoso");
            m_account.Save();
        }

        public void Dispose()
        {
            m_config.Dispose();
            // An IOException while deleting is swallowed so that cleanup never fails a test.
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        string NewFile(string name, string text)
        {
            var path = Path.Combine(m_storage, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The note form's "file" view, read as the document view that holds the chosen file.
        /// </summary>
        static IDocumentView FileTab(BaseEntityForm form) => (IDocumentView)form.GetView("file");

        [Fact]
        public void NewNoteTakesAFileAndTheSaveKeepsItsNameTypeSizeAndContent()
        {
            var form = FormManager.Instance.ShowNewDialog("annotation", new Relationship("objectid") { Target = m_account });
            var note = (DynamicEntityForm<MobileCrm.Model.Annotation>)form;
            Assert.NotNull(note.ResolveCommandByName("DocAction.SelectFile"));

            // What the open-file dialog of Select file hands the view.
            var file = NewFile("note1.txt", "Hello from a note.\n");
            var view = FileTab(form);
            // Calls the private handler with a null sender, just as the open-file dialog would on
            // success.
            view.GetType().GetMethod("OnDocumentReady", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(view, new object[] { null, new DocumentReadyEventArgs(file, null) });
            Assert.Equal("note1.txt", view.FileName);

            Assert.Equal("Save", form.Form.SecondaryCommand.Name);
            var id = form.EntityInstance.Id;
            // Executing the secondary command saves and closes the form; the entity id was read
            // before, while the form was still open.
            form.Form.SecondaryCommand.Execute();  // saves and closes
            var saved = DynamicEntity.LoadByPK<DynamicEntity>("annotation", id);
            Assert.NotNull(saved);
            Assert.Equal("note1.txt", saved.TryGetValue<string>("filename"));
            Assert.Equal("text/plain", saved.TryGetValue<string>("mimetype"));
            // WriteAllText writes UTF-8 without a byte order mark: "Hello from a note." is 18
            // characters, plus the newline gives 19 bytes.
            Assert.Equal(19, saved.TryGetValue<int?>("filesize"));
            Assert.True(saved.TryGetValue<bool>("isdocument"));
            Assert.Equal(m_account.Id, saved.TryGetValue<IReference>("objectid").Id);
            // The file body is kept apart from the entity and read back by entity name and id.
            using (var content = new StreamReader(BlobStore.OpenRead(Configuration.Instance, "annotation", saved.Id)))
                Assert.Equal("Hello from a note.\n", content.ReadToEnd());
        }

        [Fact]
        public void NewNoteWithoutAFileIsSavedWithIsDocumentOff()
        {
            var form = FormManager.Instance.ShowNewDialog("annotation", new Relationship("objectid") { Target = m_account });
            ((IDetailView)form.GetView("General"))["isdocument"].Value = false;
            var id = form.EntityInstance.Id;
            form.Form.SecondaryCommand.Execute();
            var saved = DynamicEntity.LoadByPK<DynamicEntity>("annotation", id);
            Assert.NotNull(saved);
            Assert.False(saved.TryGetValue<bool>("isdocument"));
        }

        [Fact]
        public void SavedNoteShowsItsFileReadOnlyAndSavesItBackToDisk()
        {
            var file = NewFile("note1.txt", "Saved note text.\n");
            var saved = new DynamicEntity("annotation");
            saved.InitializeNewEntity();
            DocumentController.SaveDocumentBody(saved, file, false, new Relationship("objectid") { Target = m_account });
            saved.Save();

            var form = (DynamicEntityForm<MobileCrm.Model.Annotation>)FormManager.Instance.ShowEditDialog(DynamicEntity.LoadByPK<DynamicEntity>("annotation", saved.Id));
            Assert.Equal("note1.txt", FileTab(form).FileName);
            // A saved note's file is read-only, so Clear is absent while Open and Export remain.
            Assert.Null(form.ResolveCommandByName("DocAction.Clear"));
            Assert.NotNull(form.ResolveCommandByName("DocAction.OpenExternal"));
            var saveAs = form.ResolveCommandByName("DocAction.Export");
            Assert.NotNull(saveAs);

            // The save dialog gets a path and its Save button.
            var copy = Path.Combine(m_storage, "copy.txt");
            // The export opens a modal save dialog and the reflection call below blocks until it
            // closes. The dialog's message loop still dispatches this timer's ticks.
            var timer = new WinForms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The save dialog is recognised as the open form with a combo box whose text is
                // the proposed file name.
                var dialog = WinForms.Application.OpenForms.Cast<WinForms.Form>().LastOrDefault(f => Controls(f).OfType<WinForms.ComboBox>().Any(c => c.Text == "note1.txt"));
                if (dialog == null)
                    return;
                // Stopped first, so a second tick cannot fill in the same dialog again.
                timer.Stop();
                Controls(dialog).OfType<WinForms.ComboBox>().First(c => c.Text == "note1.txt").Text = copy;
                // The button text may carry an '&' mnemonic, so it is removed before comparing.
                Controls(dialog).OfType<WinForms.Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            };
            timer.Start();
            typeof(DynamicEntityForm<MobileCrm.Model.Annotation>).GetMethod("OnExecuteCommand", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { saveAs });
            // Reached only after the dialog has closed and the export has returned.
            timer.Dispose();
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
            form.Form.Close();
        }

        [Fact]
        public void SavedNoteWithoutAParentOpensForEditing()
        {
            var saved = new DynamicEntity("annotation");
            saved.InitializeNewEntity();
            saved.TrySetValue("subject", "Call back");
            saved.Save();

            var form = FormManager.Instance.ShowEditDialog(DynamicEntity.LoadByPK<DynamicEntity>("annotation", saved.Id));
            // The subject stays editable even when the note has no objectid parent.
            Assert.True(((IDetailView)form.GetView("General"))["subject"].IsEnabled);
            form.Form.Close();
        }

        [Fact]
        public void SignatureTabWithAnEmptyConfigurationLine()
        {
            // What an "@sign" entry with an empty data line hands the controller.
            var signature = new SignatureController();
            // An empty data line leaves no required status values and the default note subject.
            signature.Initialize("");
            Assert.Null(signature.RequiredStatusValues);
            Assert.Equal("mobilecrm_signature", signature.NoteSubject);
        }

        /// <summary>
        /// Yields every descendant depth-first, each parent before its children.
        /// </summary>
        static System.Collections.Generic.IEnumerable<WinForms.Control> Controls(WinForms.Control parent)
        {
            foreach (WinForms.Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in Controls(c))
                    yield return d;
            }
        }

        [Fact]
        public void AnAccountsAttachmentsAreNotes()
        {
            // What a form's report command and a questionnaire ask for.
            Assert.Equal("annotation", Metadata.Models.GetAttachmentModel("account").EntityName);
        }
    }
}
