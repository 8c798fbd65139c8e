/*
 * Holds the state of a settings page component as private fields: a step counter, busy and error
 * flags with a message, and groups of values under the section comments below. No field has an
 * initializer, so counters start at 0, flags at false and reference fields at null until assigned.
 */
using System.Security.Cryptography;
using Erp.Ajan;
using Calsalor.Blazor;
using Erp.Licensing.Client.Blazor;
using TcmbKur.App.Lisans;
using TcmbKur.Core.Lisans;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Net;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Components.Pages;

public partial class Ayarlar : ComponentBase, IDisposable
{
    private int _step;

    /// <summary>
    /// _busy and _hata are separate flags, so a busy state and an error state can both be held at
    /// once.
    /// </summary>
    private bool _busy;
    private bool _hata;
    private string _mesaj;

    // ---- Kurulum ----
    private TcmbKur.Core.Logo.LogoKlasorBilgisi _klasorBilgi;
    private bool _pickerOpen;
    private bool _logoAdvanced;

    // ---- Bağlantı ----
    private string _logoTest;
    private bool _logoTestOk;
    private bool _logoConnCozulemedi;
    private string _logoDbSecili;
    private int _logoKullaniciNo;

    // ---- Çekim ----
    private int _minute;
    private bool _onayli;
    private bool _guncelle;
    private bool _birimeBol;
    private bool _hedefYarin;
    private bool _bultenAyniGun;

    // ---- Kontrol ----
    private bool _kontrolAktif;
    /// <summary>
    /// Kept apart from _minute, so the two minute settings can hold different values.
    /// </summary>
    private int _kontrolMinute;
    private bool _kontrolYalnizEksik;

    // ---- Vekil ----
    private VekilMod _vekilMod;
    private bool _vekilWindowsKimligi;
    private bool _vekilParolaKayitli;
    private ErisimSonucu _erisim;
    private bool _erisimOlcum;

    // ---- Lisans ----
    private LisansBilgisi _lisans;
    private KurulumKayitBilgisi _kurulumKaydi;
    /// <summary>
    /// Declared nullable, unlike the other string fields, so null is an expected value here.
    /// </summary>
    private string? _lisansKurulumHatasi;

    // ---- Mail ----
    private bool _smtpSertifikaAtla;
    private bool _smtpPasswordSet;
    private bool _smtpPasswordChanging;
    private bool _smtpPasswordBozuk;
    private bool _mailAktif;
    private bool _mailEkCsv;
    private bool _mailYalnizHata;

    private string _postaYoluGecisi;
}
