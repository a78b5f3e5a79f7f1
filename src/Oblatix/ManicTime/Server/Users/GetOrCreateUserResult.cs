/*
 * Pairs a server user with a flag telling whether it already existed.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public record GetOrCreateUserResult(ServerUser ServerUser, bool UserExisted);
