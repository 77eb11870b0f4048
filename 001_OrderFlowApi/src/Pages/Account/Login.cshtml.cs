/*
 * Handles the login form post: the account is looked up by the bound username and its password
 * checked. On success a cookie session starts with the principal ApiEndpoints.Principal builds,
 * and the browser is redirected.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using OrderFlow.Infrastructure;

namespace OrderFlow.Api.Pages.Account;

/// <summary>Signs in with the same account check and principal as POST /api/auth/login.</summary>
public class LoginModel : PageModel
{
    private readonly OrderFlowDbContext _db;

    public LoginModel(OrderFlowDbContext db)
    {
        _db = db;
    }

    [BindProperty] public string Username { get; set; } = "";
    [BindProperty] public string Password { get; set; } = "";
    public string? Error { get; set; }

    public async Task<IActionResult> OnPostAsync(string? returnUrl)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == Username);
        // An unknown username and a wrong password get the same message, and the form is shown
        // again.
        if (user is null || !user.VerifyPassword(Password))
        {
            Error = "Invalid username or password.";
            return Page();
        }

        await HttpContext.SignInAsync("Cookies", ApiEndpoints.Principal(user));
        // A null or non-local returnUrl falls back to the orders list.
        return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/Orders");
    }
}
