/*
 * Records a mail attempt with its status and error; the run id may be null.
 */
using System;

namespace TcmbKur.Core.Mail;

public interface IMailDefteri
{
    void MailKaydet(Guid? calismaId, string alicilar, string konu, string durum, string? hata);
}
