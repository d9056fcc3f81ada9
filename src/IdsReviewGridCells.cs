/*
 * Defines the review grid's column headers and colours a row by IDS outcome. Every cell gets black
 * text on light grey with the detail as its tooltip. The value and status cells then take green
 * for pass, salmon for fail, grey for not applicable and khaki otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VALVINO
{
  static class IdsReviewGridCells
  {
    /// <summary>
    /// These are indexes into Columns, pointing at Valore and Stato.
    /// </summary>
    internal const int Value = 7;
    internal const int Status = 8;
    internal static readonly string[] Columns = {
      "Categoria", "Famiglia", "Tipo", "ID", "ClasseIFC", "Richiesta",
      "ParametroAssociato", "Valore", "Stato", "Specifica", "Dettaglio"
    };

    internal static void Style(DataGridViewRow row, Ids.IdsOutcome outcome, string detail)
    {
      Color status = outcome == Ids.IdsOutcome.Pass ? Color.LightGreen
        : outcome == Ids.IdsOutcome.Fail ? Color.LightSalmon
        : outcome == Ids.IdsOutcome.NotApplicable ? Color.LightGray : Color.Khaki;
      foreach (DataGridViewCell cell in row.Cells) {
        cell.Style.ForeColor = Color.Black;
        cell.Style.BackColor = Color.FromArgb(245, 245, 245);
        cell.ToolTipText = detail;
      }
      row.Cells[Status].Style.BackColor = status;
      row.Cells[Value].Style.BackColor = status;
    }
  }
}
