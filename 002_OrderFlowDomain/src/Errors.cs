/*
 * Three message-only exception types let callers tell failure kinds apart.
 */
namespace OrderFlow.Domain;

public class DomainException(string message) : Exception(message);
public class NotFoundException(string message) : Exception(message);
public class ForbiddenException(string message) : Exception(message);
