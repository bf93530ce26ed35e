/*
 * Service contract of the user-profile layer: each operation takes a ServiceRequest carrying its
 * input and returns a ServiceResponse. The response is generic over its result where there is one,
 * while DeleteUser and ClearLockout return the plain form. Reset tokens are requested by username
 * and checked by token value in separate calls, as the example program does.
 */
using CysaRio.Helpers.PortalLogic.Entities;
using CysaRio.Helpers.PortalLogic.Services.Requests;
using CysaRio.Helpers.PortalLogic.Services.Responses;

namespace CysaRio.Helpers.PortalLogic.Services;

public interface IUserProfileService
{
    ServiceResponse<LoginResponseData> Login(ServiceRequest<LoginRequestData> request);
    ServiceResponse<ListAppUsersResponse> ListApplicationUsers(ServiceRequest<ListAppUsersRequest> request);
    ServiceResponse<IApplicationUser> SelectApplicationUsers(ServiceRequest<SelectAppUserRequest> request);
    ServiceResponse<int> GetUserCount(ServiceRequest<int> request);
    ServiceResponse<IApplicationUser> SaveApplicationUser(ServiceRequest<IApplicationUser> request);
    ServiceResponse<bool> UpdateUserPassword(ServiceRequest<ChangePasswordRequest> request);
    ServiceResponse<PasswordResetTokenResponse> RequestPasswordResetToken(ServiceRequest<PasswordResetTokenRequest> request);
    ServiceResponse<VerifyTokenResponse> VerifyResetToken(ServiceRequest<VerifyTokenRequest> request);
    ServiceResponse<bool> ProcessPasswordReset(ServiceRequest<ResetPasswordRequest> request);
    ServiceResponse DeleteUser(ServiceRequest<int> request);
    ServiceResponse<CheckForDuplicateLoginResponse> CheckForDuplicateLogin(ServiceRequest<CheckForDuplicateLoginRequest> request);
    ServiceResponse ClearLockout(ServiceRequest<int> request);
}
