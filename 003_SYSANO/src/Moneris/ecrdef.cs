namespace SYSANO.Moneris {
    // moneris Tag
    enum enumTagType {
        // refund, purchase , purchasecorrection, refundcorrection, redeem
        AMOUNT = 0,
        // refund, purchase , purchasecorrection, refundcorrection, redeem
        TENDER = 1,
        // refund, purchase , purchasecorrection, refundcorrection, redeem
        ClERKID = 2,
        // refund, purchase , purchasecorrection, refundcorrection, preatuh, void
        INVOICE = 3,
        // refund, purchase , purchasecorrection, refundcorrection
        AUTHCODE = 4,
        // refund, purchase, purchasecorrection, refundcorrection
        ERNEXREF = 5,
        // batchclose
        CLOSEOPT = 6,
        // refund, purchase, purchasecorrection, refundcorrection
        UPAY = 7,
        // refund, purchase, purchasecorrection, refundcorrection
        DCCFLG = 8,
        // from terminal
        TRANSTYPE = 100,
        // from terminal
        TRANSSTATUS = 101,
        // from terminal
        TRANSDATE = 102,
        // from terminal
        TRANSTIME = 103,
        // from terminal
        TRANSAMOUNT = 104,
        // from terminal
        TIPAMOUNT = 105,
        // from terminal
        CASHBACKAMOUNT = 106,
        // from terminal
        SURCHARGE = 107,
        // from terminal
        TAXHST = 108,
        // from terminal
        TOTALAMT = 109,
        // from terminal
        TRANSINV = 110,
        // from terminal
        TRANSREF = 111,
        // from terminal
        SEQNUM = 112,
        // from terminal
        PROMOCODE = 113,
        // from terminal
        TRANSCLERKID = 114,
        // from terminal
        BENEFITAMT = 115,
        // from terminal
        TAXPST = 116,
        // from terminal
        TRANSTENDER = 300,
        // from terminal
        CARDBRAND = 301,
        // from terminal
        PAN = 302,
        // from terminal
        LANGUAGE = 303,
        // from terminal
        ACCTYPE = 304,
        // manual or swipe
        ENTRYMODE = 305,
        // from terminal
        AID = 306,
        // from terminal
        TVR1 = 307,
        // from terminal
        TVR2 = 308,
        // from terminal
        TSI1 = 309,
        // from terminal
        TSI2 = 310,
        // from terminal
        APPLABEL = 311,
        // from terminal
        APPNAME = 312,
        // from terminal
        ARQC = 313,
        // from terminal
        FINALCYPT = 314,
        // from terminal
        CVM = 315,
        // from terminal
        MANUALOPT = 316,
        // from terminal
        BALANCEDUE = 317,
        // from terminal
        TRANSERNEXREF = 318,
        // from terminal
        VOUCHERHEADER = 319,
        // from terminal
        VOUCHERNUM = 320,
        // from terminal
        REDEEMED = 321,
        // from terminal
        PAIDBYGIFT = 322,
        // from terminal
        BALANCEPAIDEDWITH = 323,
        // from terminal
        BONUSCODE = 324,
        // from terminal
        BONUSDES = 325,
        // from terminal
        PAIDBYLOYALTY = 326,
        // from terminal
        TRANSAUTHCODE = 400,
        // from terminal
        RESCODE = 401,
        // form terminal
        RESTEXT = 402,
        // from terminal
        RESISO = 403,
        // from terminal
        CARDBALANCE = 406,
        // from terminal
        LIFETIME = 412,
        // from terminal
        ORIGINALREF = 414,
        // from terminal
        EQUIVALENTAMT = 415,
        // from terminal
        VOUCHERTYPE = 416,
        // from terminal
        VOUCHERTXT = 417,
        // from terminal
        POINTEARNED = 418,
        // from terminal
        NEWTOTAL = 419,
        // from terminal
        TOTALPAID = 420,
        // from terminal
        BATCHNUM = 500,
        // batchclose
        MATCHFLG = 501,
        // from terminal
        BATCHCOUNT = 502,
        // form terminal
        BATCHAMT = 503,
        // from terminal
        PURCHCOUNT = 504,
        // from terminal
        PURCHASEAMT = 505,
        // from terminal
        PURCHASEMATCHFLG = 506,
        // from terminal
        REFUNDCOUNT = 507,
        // from terminal
        REFUNDAMT = 508,
        // from terminal
        REFUNDMATCHFLG = 509,
        // from terminal
        CORRECTIONCOUNT = 510,
        // from terminal
        CORRECTIONAMT = 511,
        // from terminal
        CORRECTIONMATCHFLG = 512,
        // from terminal
        PAYMENTYPE = 513,
        // from terminal
        PAYMENTTYPESALENUM = 514,
        // from terminal
        PAYMENTTYPESALEAMT = 515,
        // from terminal
        PAYMENTTYPESALEMATCH = 516,
        // from terminal
        PAYMENTTYPEREFUNDNUM = 517,
        // from terminal
        PAYMENTTYPEREFUNDAMT = 518,
        // from terminal
        PAYMENTTYPEREFUNDMATCH = 519,
        // from terminal
        PAYMENTTYPECORRECTNUM = 520,
        // from terminal
        PAYMENTTYPECORRECTAMT = 521,
        // from terminal
        PAYMENTTYPECORRECTMATCH = 522,
        // batchclose
        ERNEXBatch = 526,
        // from terminal
        TRAINING = 600,
        // from terminal
        TERMINALID = 601,
        // from terminal
        MERCHANTNAME = 602,
        // from terminal
        MERCHANTADD1 = 603,
        // from terminal
        MERCHANTADD2 = 604,
        // from terminal
        ERNEXTERMINALID = 605,
        // form terminal
        TERMINALNAME = 606,
        // optional from backend
        ENGTRAILER1 = 700,
        // optional from backend
        ENGTRAILER2 = 701,
        // optional from backend
        ENGTRAILER3 = 702,
        // optional from backend
        ENGTRAILER4 = 703,
        // optional from backend
        FRETRAILER1 = 704,
        // optional from backend
        FRETRAILER2 = 705,
        // optional from backend
        FRETRAILER3 = 706,
        // optional from backend
        FRETRAILER4 = 707,
        // optional from backend
        STATMENT1 = 708,
        // optional from backend
        STATMENT2 = 709,
        // optional from backend
        STATMENT3 = 710,
        // optional from backend
        TIPLINEFLG = 711,
        // form terminal
        RECEIPTNUM = 712,
        // optional from back end for who signs
        SIGNATUREFLG = 713,
        // moneris required. optional for tax registerationID from email
        TAXREG1NUM = 714,
        // moneris required. optional for tax label from email
        TAXLABEL = 715,
        // moneris required. optional for tax registerationID from email
        TAXREG2NUM = 716,
        // moneris require. from terminal.
        DEVTYPEINC = 717,
        //from terminal
        DCCLOOKUPRATE = 718,
        // from terminal
        DCCRATEMARKUP = 719,
        // from terminal
        DCCMARKUPSIGN = 720,
        // from terminal
        CURRENCY = 721,
        // from terminal. moneris required
        DCCAMNT = 722,
        // from terminal
        DCCOPTIN = 723,
        // from terminal
        AGREE1 = 724,
        // from terminal
        AGREE2 = 725,
        // from terminal
        AGREE3 = 726,
        // from terminal
        AGREE4 = 727,
        // from terminal
        DCCAGREE1 = 728,
        // from terminal
        DCCAGREE2 = 729,
        // from terminal
        DCCAGREE3 = 730,
        // from terminal
        DCCAGREE4 = 731,
        // from terminal
        DCCAGREE5 = 732,
        // from terminal
        DCCAGREE6 = 733,
        // moneris required
        PWDFLG = 734,
        // batchdata
        TRANSREC = 900,
        // batchclose
        PRNDATASIZE = 920,
        // batchclose
        PRNDATATEXT = 921
    };
    /// <summary>
    /// The numbers are not contiguous: 4 is unused, and VOID is 30 while it sits between 91 and 40.
    /// Values are referenced explicitly, so the order of declaration carries no meaning.
    /// </summary>
    enum enumTransType {
        PURCHASE = 0,
        PREAUTH = 1,
        ADVICE = 2,
        REFUND = 3,
        PURCHASECORRECTION = 5,
        REFUNDCORRECTION = 6,
        BATCHCLOSE = 20,
        BALANCE = 60,
        RECALL = 91,
        VOID = 30,
        REDEEM = 40,
        VOIDREDEEM = 41
    }
}
