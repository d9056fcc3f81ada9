using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Form = System.Windows.Forms.Form;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The window's saved state, written as JSON into the one string field of the sheet-layout
        /// schema. Each member has the name of the MainForm field it holds. The type is public
        /// because the JSON serializer reads and writes plain public types only, and a member
        /// missing from an older payload keeps the initial value below.
        /// </summary>
        public class SavedWindowState
        {
            public List<SheetLayoutData> savedSheetLayouts = new List<SheetLayoutData>();
            public string selectedTitleBlockFamilyName = "";
            public Dictionary<string, string> commonTitleBlockParams = new Dictionary<string, string>();
            public string sharedParamPath = "";
            public string assignedParameterCsvPath = "";
            public string assignedParameterIdsPath = "";
            public Dictionary<string, List<string>> savedTextParamsByFamily = new Dictionary<string, List<string>>();
            public Dictionary<string, Dictionary<string, string>> savedTextValuesByFamily = new Dictionary<string, Dictionary<string, string>>();
            public Dictionary<string, List<string>> savedNumericParamsByFamily = new Dictionary<string, List<string>>();
            public Dictionary<string, string> savedSequenceParamByFamily = new Dictionary<string, string>();
            public Dictionary<string, string> savedSequencePrefixByFamily = new Dictionary<string, string>();
            public Dictionary<string, int> savedSequenceDigitsByFamily = new Dictionary<string, int>();
            public List<string> savedCompileFamilies = new List<string>();
            public string savedIfcPredefinedType = "";
            public string savedIfcExport = "";
            public List<string> savedReviewFamilies = new List<string>();
            public string savedStandardsSourcePath = "";
            public List<string> savedStandardsOptions = new List<string>();
        }

        /// <summary>
        /// Writes the whole window state onto the model's project information, which every project
        /// has. It opens its own transaction, so callers run it after their transactions are closed.
        /// The entity replaces the one written before.
        /// </summary>
        private void SaveSheetLayoutsToModel()
        {
            SavedWindowState state = new SavedWindowState
            {
                savedSheetLayouts = savedSheetLayouts,
                selectedTitleBlockFamilyName = selectedTitleBlockFamilyName,
                commonTitleBlockParams = commonTitleBlockParams,
                sharedParamPath = sharedParamPath,
                assignedParameterCsvPath = assignedParameterCsvPath,
                assignedParameterIdsPath = assignedParameterIdsPath,
                savedTextParamsByFamily = savedTextParamsByFamily,
                savedTextValuesByFamily = savedTextValuesByFamily,
                savedNumericParamsByFamily = savedNumericParamsByFamily,
                savedSequenceParamByFamily = savedSequenceParamByFamily,
                savedSequencePrefixByFamily = savedSequencePrefixByFamily,
                savedSequenceDigitsByFamily = savedSequenceDigitsByFamily,
                savedCompileFamilies = savedCompileFamilies,
                savedIfcPredefinedType = savedIfcPredefinedType,
                savedIfcExport = savedIfcExport,
                savedReviewFamilies = savedReviewFamilies,
                savedStandardsSourcePath = savedStandardsSourcePath,
                savedStandardsOptions = savedStandardsOptions
            };

            string payload;
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(SavedWindowState)).WriteObject(stream, state);
                payload = Encoding.UTF8.GetString(stream.ToArray());
            }

            using (Transaction t = new Transaction(_doc, "VALVINO Save Window State"))
            {
                t.Start();
                Entity entity = new Entity(GetOrCreateSheetLayoutSchema());
                entity.Set<string>(SheetLayoutFieldName, payload);
                _doc.ProjectInformation.SetEntity(entity);
                t.Commit();
            }
        }

        /// <summary>
        /// Reads back what the last window on this model saved. A model without the schema or the
        /// entity keeps the initial values of the fields.
        /// </summary>
        private void LoadSavedSheetLayouts()
        {
            Schema schema = Schema.Lookup(SheetLayoutSchemaGuid);
            if (schema == null) return;

            Entity entity = _doc.ProjectInformation.GetEntity(schema);
            if (!entity.IsValid()) return;

            string payload = entity.Get<string>(SheetLayoutFieldName);
            if (string.IsNullOrWhiteSpace(payload)) return;

            SavedWindowState state;
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                state = (SavedWindowState)new DataContractJsonSerializer(typeof(SavedWindowState)).ReadObject(stream);

            savedSheetLayouts = state.savedSheetLayouts;
            selectedTitleBlockFamilyName = state.selectedTitleBlockFamilyName;
            commonTitleBlockParams = state.commonTitleBlockParams;
            sharedParamPath = state.sharedParamPath;
            assignedParameterCsvPath = state.assignedParameterCsvPath;
            assignedParameterIdsPath = state.assignedParameterIdsPath;
            savedTextParamsByFamily = state.savedTextParamsByFamily;
            savedTextValuesByFamily = state.savedTextValuesByFamily;
            savedNumericParamsByFamily = state.savedNumericParamsByFamily;
            savedSequenceParamByFamily = state.savedSequenceParamByFamily;
            savedSequencePrefixByFamily = state.savedSequencePrefixByFamily;
            savedSequenceDigitsByFamily = state.savedSequenceDigitsByFamily;
            savedCompileFamilies = state.savedCompileFamilies;
            savedIfcPredefinedType = state.savedIfcPredefinedType;
            savedIfcExport = state.savedIfcExport;
            savedReviewFamilies = state.savedReviewFamilies;
            savedStandardsSourcePath = state.savedStandardsSourcePath;
            savedStandardsOptions = state.savedStandardsOptions;
        }

        /// <summary>
        /// A schema lives for the Revit session and in every model that holds one of its entities,
        /// so it is built only when neither has it yet.
        /// </summary>
        private Schema GetOrCreateSheetLayoutSchema()
        {
            Schema schema = Schema.Lookup(SheetLayoutSchemaGuid);
            if (schema != null) return schema;

            SchemaBuilder builder = new SchemaBuilder(SheetLayoutSchemaGuid);
            builder.SetSchemaName(SheetLayoutSchemaName);
            builder.AddSimpleField(SheetLayoutFieldName, typeof(string));
            return builder.Finish();
        }
    }
}
