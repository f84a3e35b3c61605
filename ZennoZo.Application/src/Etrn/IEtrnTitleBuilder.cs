/*
 * Each title is built from a draft. Title 1 takes its own context, titles 2 to 4 share a follow-up
 * context, and title 3 also needs the received cargo.
 */
using global::ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Etrn;

//Сборка XML титулов ЭТрН: титул 1 и последующие титулы 2–4.
public interface IEtrnTitleBuilder
{
    string FormatVersion { get; }
    EtrnTitleFile BuildTitle1(EtrnDraft draft, EtrnTitle1Context context);
    EtrnTitleFile BuildTitle2(EtrnDraft draft, EtrnFollowUpContext context);
    EtrnTitleFile BuildTitle3(EtrnDraft draft, EtrnFollowUpContext context, EtrnReceivedCargo received);
    EtrnTitleFile BuildTitle4(EtrnDraft draft, EtrnFollowUpContext context);
}
