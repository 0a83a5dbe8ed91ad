/*
 * Builds a customization folder from the program's embedded first-start zip, appends three
 * questionnaire entities to its metadata, then runs form rules and questionnaire answers against
 * records held in memory. The constructor must finish before any test, because every record and
 * rule the tests create reads Configuration.Instance and the metadata cache it clears. Most rules
 * go through Engine.Execute with an "Entity" variable wrapping the record; one test instead runs a
 * single FunctionStep against a context from Engine.Setup. Questionnaire tests build their record
 * with NewQuestionnaire and round-trip answers through renvaren_serializedanswers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MobileCrm.Data;
using MobileCrm.UI.Questionnaire;
using MobileCrm.UI.Workflow;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Controllers: a form rule (workflow XML) runs on a record through the rule engine and its
    /// entity variable, and a questionnaire is answered and its answers saved into, and read back from,
    /// its serialized-answers field. Metadata: the program's first-start configuration, plus (for the
    /// questionnaire) the questionnaire entities appended to it.
    /// </summary>
    public class ControllerTests : IDisposable
    {
        /// <summary>
        /// A fresh folder name per instance; xUnit builds a new instance for each test, so no test
        /// sees another's files.
        /// </summary>
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmCtlTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Three entity definitions in the metadata text format, each opened by an "@" line and
        /// followed by one line per field: the questionnaire, its questions and its question
        /// groups. The questionnaire id field of questions and groups names renvaren_questionnaire,
        /// and NewQuestionnaire keys its child collections on that field.
        /// </summary>
        const string QuestionnaireMetadata =
            "@renvaren_questionnaire;renvaren_questionnaireid;renvaren_name;10001;0;0\n" +
            "renvaren_questionnaireid;1;13;;;;;\nrenvaren_name;0;16;;;;;\nrenvaren_serializedanswers;0;8;;;;;\n" +
            "renvaren_completionstatus;0;5;;;;;\nrenvaren_templateid;0;7;;;;;renvaren_questionnaire\n" +
            "@renvaren_question;renvaren_questionid;renvaren_name;10002;0;0\n" +
            "renvaren_questionid;1;13;;;;;\nrenvaren_name;0;16;;;;;\nrenvaren_questionnaireid;0;7;;;;;renvaren_questionnaire\n" +
            "renvaren_questiongroupid;0;7;;;;;renvaren_questiongroup\nrenvaren_answeredon;0;2;;;;;\n" +
            "renvaren_description;0;8;;;;;\nrenvaren_displayformat;0;5;;;;;\nrenvaren_index;0;5;;;;;\n" +
            "renvaren_isseparator;0;0;;;;;\nrenvaren_kind;0;5;;;;;\nrenvaren_label;0;16;;;;;\nrenvaren_options;0;8;;;;;\n" +
            "renvaren_precision;0;5;;;;;\nrenvaren_required;0;5;;;;;\nrenvaren_score;0;3;;;;;\nrenvaren_style;0;16;;;;;\n" +
            "renvaren_value;0;8;;;;;\nrenvaren_visible;0;0;;;;;\n" +
            "@renvaren_questiongroup;renvaren_questiongroupid;renvaren_name;10003;0;0\n" +
            "renvaren_questiongroupid;1;13;;;;;\nrenvaren_name;0;16;;;;;\nrenvaren_questionnaireid;0;7;;;;;renvaren_questionnaire\n";

        public ControllerTests()
        {
            Directory.CreateDirectory(m_storage);
            string customization = Path.Combine(m_storage, "Customization");
            using (var zip = new ZipArchive(typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip")))
            {
                foreach (var entry in zip.Entries)
                {
                    // Directory entries have nothing to extract, and their names end in a
                    // separator of either style.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        continue;
                    // Backslashes become forward slashes before combining, so nested entries land
                    // in subfolders; the parent folder is created before each extraction.
                    string path = Path.Combine(customization, entry.FullName.Replace('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
            }
            // The leading newline stops the first "@" line from joining the last metadata line
            // when the extracted file doesn't end in one.
            File.AppendAllText(Path.Combine(customization, "Metadata.txt"), "\n" + QuestionnaireMetadata);

            // Configuration is set up only after the files are in place; ClearCache then drops
            // metadata read earlier in the process, so the appended entities are picked up.
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            Configuration.Instance.CustomizationDirectory = customization;
            Metadata.ClearCache();
        }

        public void Dispose()
        {
            // Clearing again keeps these questionnaire entities out of whatever runs next; if the
            // folder can't be deleted (a file still open), it is left behind rather than failing
            // the test.
            Metadata.ClearCache();
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void FormRuleSetsAFieldOnlyWhenItsConditionHolds()
        {
            const string rule =
                "<rule version=\"1\"><branch><if>" +
                "<condition><var>Entity.name</var><op>Equal</op><arg>String:Contoso</arg></condition>" +
                "<assign><var>Entity.telephone1</var><arg>String:555-0100</arg></assign>" +
                "</if></branch></rule>";

            var contoso = new DynamicEntity("account");
            contoso.InitializeNewEntity();
            contoso.TrySetValue("name", "Contoso");
            object script = rule;
            // Execute takes the script by reference: the first call gets the XML text and leaves
            // the parsed Workflow in its place, as the IsType check shows, so the second call
            // reuses the parsed rule.
            Assert.True(Engine.Execute(ref script, "account", new Dictionary<string, IVariable> { { "Entity", new EntityVariable(contoso) } }, null));
            Assert.Equal("555-0100", contoso.TryGetValue<string>("telephone1"));
            Assert.IsType<MobileCrm.UI.Workflow.Workflow>(script);

            var other = new DynamicEntity("account");
            other.InitializeNewEntity();
            other.TrySetValue("name", "Fabrikam");
            // The same parsed rule runs on a record whose name fails the Equal condition: Execute
            // still returns true, telephone1 is never assigned, and it reads back as null.
            Assert.True(Engine.Execute(ref script, "account", new Dictionary<string, IVariable> { { "Entity", new EntityVariable(other) } }, null));
            Assert.Null(other.TryGetValue<string>("telephone1"));
        }

        /// <summary>
        /// Gives a new questionnaire empty question and group collections, each keyed by the child
        /// entity's lookup back to the questionnaire, so questions can be added or rebuilt in
        /// memory.
        /// </summary>
        static Questionnaire NewQuestionnaire()
        {
            var questionnaire = new Questionnaire();
            questionnaire.InitializeNewEntity();
            questionnaire.SetChildrenCollection(new DynamicEntityCollection(), "renvaren_question.renvaren_questionnaireid", "renvaren_question");
            questionnaire.SetChildrenCollection(new DynamicEntityCollection(), "renvaren_questiongroup.renvaren_questionnaireid", "renvaren_questiongroup");
            return questionnaire;
        }

        [Fact]
        public void AnsweredQuestionnaireIsSavedToItsAnswersAndReadBack()
        {
            var questionnaire = NewQuestionnaire();
            var question = new Question { Storage = 1 };
            question.InitializeNewEntity();
            question.Name = "rating";
            // The kind is the fixed constant plus the CrmType value, here Integer; Assert.Equal(4,
            // answer) below passes only if the answer comes back as an int.
            question["renvaren_kind"] = 473220000 + (int)Renvaren.Common.CrmType.Integer;
            question["renvaren_visible"] = true;
            question["renvaren_isseparator"] = false;
            questionnaire.Questions.Add(question);

            // TrySetAnswer finds the question by its Name, "rating"; UpdateSerializedQuestions
            // then writes all answers into renvaren_serializedanswers, which must be non-empty for
            // the round trip.
            questionnaire.TrySetAnswer("rating", 4);
            questionnaire.UpdateSerializedQuestions();
            var saved = questionnaire.TryGetValue<string>("renvaren_serializedanswers");
            Assert.False(string.IsNullOrEmpty(saved));

            // Nothing is added to the reopened questionnaire; LoadSerializedQuestions rebuilds
            // "rating" and its answer from the saved text alone, and an unknown name gives null,
            // not an exception.
            var reopened = NewQuestionnaire();
            reopened["renvaren_serializedanswers"] = saved;
            reopened.LoadSerializedQuestions();
            object answer;
            Assert.True(reopened.TryGetAnswer("rating", out answer));
            Assert.Equal(4, answer);
            Assert.Null(reopened.FindQuestionByName("missing"));
        }

        [Fact]
        public void FormRuleStoresTheWholeTimeDifferenceInAnIntegerField()
        {
            // The function writes into the field named by var; with unit Integer:0, the span from
            // 10:00 to 11:30 is stored as 90, the whole minutes.
            const string rule =
                "<rule version=\"1\"><function><var>Entity.renvaren_completionstatus</var><func>TimeDifference</func>" +
                "<arg>DateTime:2024-01-01T10:00:00</arg><arg>DateTime:2024-01-01T11:30:00</arg><arg>Integer:0</arg></function></rule>";

            var questionnaire = NewQuestionnaire();
            object script = rule;
            Assert.True(Engine.Execute(ref script, "renvaren_questionnaire", new Dictionary<string, IVariable> { { "Entity", new EntityVariable(questionnaire) } }, null));
            Assert.Equal(90, questionnaire.TryGetValue<int>("renvaren_completionstatus"));
        }

        [Fact]
        public void TimeDifferenceStepStoresTheWholeHoursInAnIntegerField()
        {
            var questionnaire = NewQuestionnaire();
            object script = "<rule version=\"1\"></rule>";
            // With an empty rule, Setup only builds the execution context with the Entity
            // variable; the step is then put together by hand and run against that context.
            var context = Engine.Setup(ref script, "renvaren_questionnaire", new Dictionary<string, IVariable> { { "Entity", new EntityVariable(questionnaire) } }, null, null);
            var step = new Renvaren.Workflow.FunctionStep { SerializedFunction = Function.TimeDifference, SerializedVariable = "Entity.renvaren_completionstatus" };
            // The same start time two days later, with unit Integer:1: 2 × 24 gives 48 whole
            // hours.
            step.SerializedArguments.AddRange(new[] { "DateTime:2024-01-01T10:00:00", "DateTime:2024-01-03T10:00:00", "Integer:1" });

            step.Execute(context);
            Assert.Equal(48, questionnaire.TryGetValue<int>("renvaren_completionstatus"));
        }

        [Fact]
        public void FormRuleFormatsAPlaceholderInTheCultureItNames()
        {
            // The placeholder names a field, a .NET format and a culture: 12345 formatted with N0
            // in de-DE groups thousands with a period, giving "12.345", and the text after the
            // braces is kept as written.
            const string rule =
                "<rule version=\"1\"><function><var>Entity.renvaren_name</var><func>FormatSpecial</func>" +
                "<arg>String:{Entity.renvaren_completionstatus:N0;lang=de-DE} done</arg></function></rule>";

            var questionnaire = NewQuestionnaire();
            questionnaire["renvaren_completionstatus"] = 12345;
            object script = rule;
            Assert.True(Engine.Execute(ref script, "renvaren_questionnaire", new Dictionary<string, IVariable> { { "Entity", new EntityVariable(questionnaire) } }, null));
            Assert.Equal("12.345 done", questionnaire.TryGetValue<string>("renvaren_name"));
        }
    }
}
