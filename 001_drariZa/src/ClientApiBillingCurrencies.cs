namespace Sap.Core.Api;

// Account money is kept in rubles. The client has no exchange rates, so an amount
// in a preferred currency other than rubles is still shown in rubles.
public static class ClientApiBillingCurrencies
{
    public const int Rub = 0;

    public static string FormatMoneyFromRub(decimal amountRub, int currency) =>
        amountRub.ToString("0.##") + " ₽";
}
