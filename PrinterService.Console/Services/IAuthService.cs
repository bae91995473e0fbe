/*
 * Signs in with printer credentials and returns the server's answer or null.
 */
using System.Threading.Tasks;
using PrinterService.Core.Models;

namespace PrinterService.Console.Services
{
    public interface IAuthService
    {
        Task<AuthResponse?> LoginAsync(string printerAuth, string printerPwd);
    }
}
