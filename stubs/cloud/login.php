Stand-in for the product server: answers HEAD /login.php so that the wide check can pass.
