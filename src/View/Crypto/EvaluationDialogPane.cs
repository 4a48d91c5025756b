/*
 * Two panes of the evaluation dialog: evaluation info and license entry.
 */
using LogicNP.CryptoLicensing;
using priteZaCommon;
using System.Windows;

namespace quateRo.View.Crypto
{
    public enum EvaluationDialogPane
    {
        EvaluationInfo,
        EnterLicense
    }
}
