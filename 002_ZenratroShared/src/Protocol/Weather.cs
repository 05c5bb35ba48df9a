namespace Zenratro.Shared.Protocol;
