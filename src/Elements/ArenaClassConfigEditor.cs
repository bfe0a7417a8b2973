/*
 * Base for the arena-class config editors, with MakeEditor choosing the subclass from an arena
 * class name.
 */
using QuabeVio.WorkshopKit.Data;
using Newtonsoft.Json;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements
{
    public abstract class ArenaClassConfigEditor : UserControl
    {
        public string ArenaId = "";
        public string FieldValue = "";
        public ObtenoWorkshopEntry? Patch;

        public virtual object SetFieldValue(string fieldValue) =>
            new object();

        public virtual string GetFieldValue() =>
            FieldValue;

        public virtual void SetPatch(ObtenoWorkshopEntry patch)
        {

        }

        /// <summary>
        /// Stores the subclass's SetFieldValue result as JSON. The base version returns a plain
        /// object, which serializes to {}.
        /// </summary>
        public void setFieldValue(string fieldValue) =>
            FieldValue = JsonConvert.SerializeObject(SetFieldValue(fieldValue));
        public void setPatch(ObtenoWorkshopEntry patch)
        {
            Patch = patch;
            // Patch is stored before the hook runs, so overrides can read it.
            SetPatch(patch);
        }

        public static ArenaClassConfigEditor MakeEditor(string arenaClass)
        {
            if(arenaClass == "QuickmatchArena")
                return new QuickmatchArenaConfigEditor();
            // Any arena class other than QuickmatchArena, including null, gets the missing-config
            // editor.
            return new MissingArenaConfigEditor();
        }
    }
}
